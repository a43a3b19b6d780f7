using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Mafi;
using Mafi.Core;
using Mafi.Core.Buildings.Settlements;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Products;
using Mafi.Localization;
using Mafi.Unity.InputControl;
using UnityEngine;
using Xunit;

// Harmony patches and the mod's static state are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace COISkylines.Tests
{
    /// <summary>
    /// Each job of the mod, started in the stand-in game as the game starts it.
    /// </summary>
    public sealed class JobTests : IDisposable
    {
        /// <summary>
        /// Built per test instance; its resolver, holding SettlementsManager and the game as
        /// IEntitiesManager, ICalendar and ISimLoopEvents, is what LoadMod hands to the mod.
        /// </summary>
        private readonly StandInGame m_game = new StandInGame();

        public JobTests()
        {
            // Log.Entries is shared by the whole process, so it is emptied here to keep the
            // Contains checks on log lines limited to this test's own entries.
            Log.Entries.Clear();
        }

        public void Dispose()
        {
            // Leave disposes the mod and sets it to null, so a second Leave, as after the first
            // test's own call, does nothing.
            m_game.Leave();
        }

        private StaticEntity Place(EntityProto proto, int x, int y)
        {
            return m_game.Place(proto, new Tile2i(x, y));
        }

        private void StartMod()
        {
            // The mod gets the game's resolver and gameWasLoaded true; blocks placed before this
            // call already exist when it starts.
            m_game.LoadMod(new SettlementAnarchyMod(), true);
        }

        private static Settlement SettlementOf(StaticEntity square)
        {
            // Reads Value directly, so it is used only on blocks that already belong to a
            // settlement.
            return ((ISettlementSquareModule)square).Settlement.Value;
        }

        private static string Message(LocStr text)
        {
            // Removal errors are compared as translated text against ErrorMessage.Value.
            return text.TranslatedString;
        }

        [Fact]
        public void StartMergesOnUpdateAndLeavingRestoresTheGameRemovalRule()
        {
            StaticEntity west = Place(SettlementProtos.Housing, 0, 0);
            Place(SettlementProtos.Housing, 10, 0);
            Place(SettlementProtos.Housing, 40, 0);
            // The test expects two settlements right after start and one after the first Update,
            // so the merge waits for UpdateAfterCmdProc.
            StartMod();
            Assert.Equal(2, m_game.SettlementsManager.Settlements.Count);

            m_game.Update();
            Assert.Single(m_game.SettlementsManager.Settlements);

            m_game.Leave();
            // After Leave, removing the west block gives the game's own NotContiguous error, which
            // shows that the mod's removal rule is no longer in force.
            Assert.Equal(Message(Tr.RemovalError__NotContiguous), m_game.Remove(west).ErrorMessage.Value);
        }

        [Fact]
        public void MergeKeepsTotalsAndCarriesOverWhatTheGameLoses()
        {
            StaticEntity first = Place(SettlementProtos.Housing, 0, 0);
            StaticEntity second = Place(SettlementProtos.Housing, 50, 0);
            Place(SettlementProtos.Market, 60, 0);
            Place(SettlementProtos.FoodMarket, 50, 10);
            Place(SettlementProtos.Clinic, 40, 0);
            Place(SettlementProtos.Landfill, 50, -10);
            m_game.SetResidents(first, 50);
            m_game.SetResidents(second, 70);
            ProductProto glass = new ProductProto("Glass");
            ProductProto paper = new ProductProto("Paper");
            Settlement target = SettlementOf(first);
            Settlement other = SettlementOf(second);
            target.FoodDebtDuration = new Duration(9);
            other.FoodDebtDuration = new Duration(5);
            target.NonSatisfiedFoodDebtDaysPops = 10;
            other.NonSatisfiedFoodDebtDaysPops = 6;
            target.NumberOfWorkersWithheld = 3;
            other.NumberOfWorkersWithheld = 2;
            target.MonthsOfFood = 3;
            other.MonthsOfFood = 7;
            target.m_healthcareSumLastMonth = new Percent(20);
            other.m_healthcareSumLastMonth = new Percent(30);
            target.m_recyclingBuffers.Add(glass, new PartialQuantityLarge(4));
            other.m_recyclingBuffers.Add(glass, new PartialQuantityLarge(5));
            other.m_recyclingBuffers.Add(paper, new PartialQuantityLarge(1));
            target.m_recyclingBuffersCache.Add(glass, new PartialQuantityLarge(4));
            StartMod();

            // Worked totals: residents 50 + 70 give 120, food-debt pops 10 + 6 give 16, withheld
            // workers 3 + 2 give 5, healthcare 20 + 30 give 50 and glass 4 + 5 gives 9, while
            // paper, held only by the other settlement, carries over as 1.
            m_game.Update();

            // The settlement that remains is the same object as the first block's settlement, not
            // a new one.
            Assert.Same(target, Assert.Single(m_game.SettlementsManager.Settlements));
            Assert.Equal(120, target.Population);
            Assert.Equal(200, target.TotalHousingCapacity);
            Assert.Equal(2, target.HousingModules.Count);
            Assert.Single(target.AllNeeds[0].ModulesProvidingTheNeed);
            Assert.Single(target.AllFoodModules);
            Assert.Single(target.AllHospitals);
            Assert.Single(target.AllLandfillModules);
            // FoodDebtDuration and MonthsOfFood are not summed: the target keeps its own 9 and 3
            // rather than the other's 5 and 7.
            Assert.Equal(new Duration(9), target.FoodDebtDuration);
            Assert.Equal(16, target.NonSatisfiedFoodDebtDaysPops);
            Assert.Equal(5, target.NumberOfWorkersWithheld);
            Assert.Equal(3, target.MonthsOfFood);
            Assert.Equal(new Percent(50), target.m_healthcareSumLastMonth);
            Assert.Equal(new PartialQuantityLarge(9), target.m_recyclingBuffers[glass]);
            Assert.Equal(new PartialQuantityLarge(1), target.m_recyclingBuffers[paper]);
            // The recycling cache is expected to be empty after the merge, not to still hold the
            // glass 4 set before it.
            Assert.Empty(target.m_recyclingBuffersCache);
        }

        [Fact]
        public void MergeWithDailyRecordsWaitsForTheNextMonth()
        {
            Place(SettlementProtos.Housing, 0, 0);
            StaticEntity second = Place(SettlementProtos.Housing, 50, 0);
            // An 80% daily record on the second settlement's first need holds the merge back; the
            // first Update leaves two settlements, and only the Update after NewMonth merges them.
            m_game.AddDailyRecord(SettlementOf(second).AllNeeds[0], new Percent(80));
            StartMod();

            m_game.Update();
            Assert.Equal(2, m_game.SettlementsManager.Settlements.Count);

            m_game.StartNewMonth();
            m_game.Update();
            Assert.Single(m_game.SettlementsManager.Settlements);
        }

        [Fact]
        public void SettlementsWithDifferentNeedsAreRefusedForTheSession()
        {
            Place(SettlementProtos.Housing, 0, 0);
            // The Water need is added between the two placings, so the two settlements are
            // expected to differ in needs and the failed validation to be logged.
            m_game.AddNeedProto(new PopNeedProto("Water"));
            Place(SettlementProtos.Housing, 50, 0);
            StartMod();

            m_game.Update();
            Assert.Equal(2, m_game.SettlementsManager.Settlements.Count);
            Assert.Contains(Log.Entries, entry => entry.Contains("Pre-merge validation failed"));

            // A third, distant block is still not merged after the next Update, so the refusal
            // holds for the rest of the session and not only for the first pair.
            Place(SettlementProtos.Housing, 100, 0);
            m_game.Update();
            Assert.Equal(3, m_game.SettlementsManager.Settlements.Count);
        }

        [Fact]
        public void TownServiceAwayFromSlotsIsAcceptedOnlyWhileATargetExists()
        {
            StartMod();
            m_game.Update();
            // Place returns null only when the modules validator refuses, so with no settlement
            // yet the market is refused.
            Assert.Null(Place(SettlementProtos.Market, 30, 30));

            StaticEntity housing = Place(SettlementProtos.Housing, 0, 0);
            // The same spot is accepted once a housing block exists, and the market joins that
            // block's settlement.
            SettlementServiceModule market = (SettlementServiceModule)Place(SettlementProtos.Market, 30, 30);
            Assert.Same(SettlementOf(housing), market.Settlement.Value);
        }

        [Fact]
        public void TownServicesJoinTheTargetAndHoldNoSlot()
        {
            StaticEntity housing = Place(SettlementProtos.Housing, 0, 0);
            Place(SettlementProtos.Housing, 0, 10);
            Place(SettlementProtos.Market, 10, 0);
            StartMod();

            // No target before the first update: the service waits, then joins.
            SettlementServiceModule waiting = (SettlementServiceModule)Place(SettlementProtos.Market, -10, 0);
            Assert.False(waiting.Settlement.HasValue);
            m_game.Update();
            Assert.Same(SettlementOf(housing), waiting.Settlement.Value);

            // The slot counted before the mod started is gone once the validator rebuilds its map.
            Assert.False(m_game.Remove(housing).IsSuccess);
            // Upgrade raises UpgradeToBePerformed, swaps in the next proto and then raises
            // UpgradeJustPerformed; after that, the same removal is expected to pass.
            m_game.Upgrade(housing);
            Assert.True(m_game.Remove(housing).IsSuccess);
        }

        [Fact]
        public void RemovalRuleRefusesAttachedLastHousingAndUnknownBlocksOnly()
        {
            // Remove consults the removal rule only for ISettlementSquareModule blocks, so the
            // refusals below show that the decoration and the housing blocks go through that rule.
            StaticEntity decoration = Place(SettlementProtos.Decoration, 0, 0);
            StaticEntity middle = Place(SettlementProtos.Housing, 10, 0);
            StaticEntity last = Place(SettlementProtos.Housing, 20, 0);
            Place(SettlementProtos.Market, 0, 10);
            StartMod();
            m_game.Update();

            Assert.Equal(Message(Tr.RemovalError__HousingHasModuleAttached), m_game.Remove(decoration).ErrorMessage.Value);
            Assert.True(m_game.Remove(middle).IsSuccess);
            // With the middle block gone, the last housing block is refused with the same
            // attached-module error.
            Assert.Equal(Message(Tr.RemovalError__HousingHasModuleAttached), m_game.Remove(last).ErrorMessage.Value);
            // The middle block is already removed and marked destroyed, so this asks about a block
            // the rule no longer holds; it is expected to answer NotContiguous and to log an error
            // line.
            Assert.Equal(Message(Tr.RemovalError__NotContiguous), m_game.Remove(middle).ErrorMessage.Value);
            Assert.Contains(Log.Entries, entry => entry.StartsWith("Error: "));
        }

        [Fact]
        public void ControlsScreenListsStoresAndRestoresTheKey()
        {
            StartMod();
            // The mod's category is found by its shown title, not by its enum value.
            KbCategory category = m_game.Shortcuts.Categories.Single(item => item.Value.Value == "Settlement Anarchy (Mod)").Key;
            KeyValuePair<PropertyInfo, KbAttribute> binding = Assert.Single(m_game.Shortcuts.GetKeybindings(category, null));
            Assert.Equal("Toggle settlement grid snapping", binding.Value.Name);
            Assert.Equal(2, m_game.Shortcuts.GetKeybindingsCount(null));

            int applied = 0;
            Action onApplied = () => applied++;
            // BindingsApplied is static, so the handler is removed in finally to keep it from
            // firing in later tests.
            LinkedCitiesKeybinds.BindingsApplied += onApplied;
            try
            {
                m_game.ShortcutsStorage.Rebind(binding.Key, new KeyBindings(ShortcutMode.DEFAULT, new KeyBinding(KeyCode.H), default));
                m_game.ShortcutsStorage.ApplyChanges();
                // PlayerPrefs here is a process-wide dictionary, so the stored key stays until it
                // is deleted.
                Assert.Equal("H", PlayerPrefs.GetString(binding.Value.PrefsIdPrimary, null));
                Assert.Equal(1, applied);

                // RestoreDefaults clears pending edits and resets only ShortcutsMap's own
                // properties, yet the mod's property is expected to be back at G afterwards.
                m_game.ShortcutsStorage.RestoreDefaults();
                // GetValue(null) works because the mod's binding property is static.
                Assert.Equal(KeyCode.G, ((KeyBindings)binding.Key.GetValue(null)).Primary.Key);
                m_game.ShortcutsStorage.ApplyChanges();
                // ApplyChanges with nothing pending is expected to delete the stored primary key.
                Assert.False(PlayerPrefs.HasKey(binding.Value.PrefsIdPrimary));
            }
            finally
            {
                LinkedCitiesKeybinds.BindingsApplied -= onApplied;
            }
        }

        [Fact]
        public void IconPathIsServedOnceAndOtherPathsGoToTheGame()
        {
            const string IconPath = "SettlementAnarchy/Ui/CityBlockSnapToggle";
            StartMod();

            // AssetsDb throws for a path it does not hold, and this path is never added, so these
            // results come from the mod.
            Texture2D texture = m_game.Assets.GetSharedTexture(IconPath);
            Sprite sprite = m_game.Assets.GetSharedSprite(IconPath);
            Assert.Equal(32, texture.width);
            Assert.Equal(32, texture.height);
            Assert.Same(texture, sprite.texture);
            // A second lookup returns the same sprite object, so the icon is built only once.
            Assert.Same(sprite, m_game.Assets.GetSharedSprite(IconPath));

            Texture2D own = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            // A path added to the game itself still comes from the AssetsDb dictionary.
            m_game.Assets.Add("Ui/Other", own);
            Assert.Same(own, m_game.Assets.GetSharedTexture("Ui/Other"));
        }

        [Fact]
        public void UpgradedDecorationReachesHousingOffTheGridByDistance()
        {
            // The near decoration lies 25 tiles east of the housing block and the T2 decoration 35
            // tiles north; only the near one is expected to count.
            StaticEntity housing = Place(SettlementProtos.Housing, 3, 7);
            StaticEntity near = Place(SettlementProtos.Decoration, 28, 7);
            Place(SettlementProtos.DecorationT2, 3, 42);
            StartMod();
            m_game.Update();

            m_game.Upgrade(near);
            m_game.Update();
            // A second pass replaces what the first gave.
            m_game.Upgrade(housing);
            m_game.Update();

            Assert.Equal(new[] { near }, ((SettlementHousingModule)housing).Decorations);
        }
    }
}
