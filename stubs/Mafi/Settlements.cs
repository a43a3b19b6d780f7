// Stand-in for the host game's settlements (Mafi.Core.Buildings.Settlements): City Blocks, town
// services, settlements and the two slot validators, with only what the mod calls and what the
// stand-in game needs to run it. It simulates no food, health, workers or recycling; their state is
// set by the caller.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Mafi.Collections;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Entities.Validators;
using Mafi.Core.Products;

namespace Mafi.Core.Buildings.Settlements {
    public sealed record PopNeedProto(string Id);

    public interface ISettlementModuleProto : IEntityProto { }

    public enum WasteKind { Landfill, BioWaste, Recyclables }

    /// <summary>
    /// City Blocks are squares of WidthInTiles tiles; two stand on one grid beside each other when
    /// their positions differ by exactly that width along one axis.
    /// </summary>
    public sealed record SettlementSquareProto(string Id, Type EntityType, int Capacity, int BonusRangeInBlocks)
        : EntityProto(Id, EntityType) {
        public const int WidthInTiles = 10;
    }

    public sealed record SettlementModuleProto(string Id, Type EntityType, PopNeedProto Need, WasteKind Waste)
        : EntityProto(Id, EntityType), ISettlementModuleProto;

    /// <summary>
    /// The game's prototypes that the stand-in offers to place.
    /// </summary>
    public static class SettlementProtos {
        public static readonly PopNeedProto Goods = new PopNeedProto("Goods");
        public static readonly SettlementSquareProto HousingT2 = new SettlementSquareProto("HousingT2", typeof(SettlementHousingModule), 200, 0);
        public static readonly SettlementSquareProto Housing = new SettlementSquareProto("Housing", typeof(SettlementHousingModule), 100, 0) { Upgrade = HousingT2 };
        public static readonly SettlementSquareProto DecorationT2 = new SettlementSquareProto("DecorationT2", typeof(SettlementDecorationModule), 0, 3);
        public static readonly SettlementSquareProto Decoration = new SettlementSquareProto("Decoration", typeof(SettlementDecorationModule), 0, 2) { Upgrade = DecorationT2 };
        public static readonly SettlementModuleProto Market = new SettlementModuleProto("Market", typeof(SettlementServiceModule), Goods, default);
        public static readonly SettlementModuleProto FoodMarket = new SettlementModuleProto("FoodMarket", typeof(SettlementFoodModule), null, default);
        public static readonly SettlementModuleProto Clinic = new SettlementModuleProto("Clinic", typeof(Hospital), null, default);
        public static readonly SettlementModuleProto Landfill = new SettlementModuleProto("Landfill", typeof(SettlementWasteModule), null, WasteKind.Landfill);
    }

    public sealed class PopNeed {
        public PopNeed(PopNeedProto proto) { Proto = proto; }

        public PopNeedProto Proto { get; }
        public CountedList<ISettlementServiceModule> ModulesProvidingTheNeed { get; } = new CountedList<ISettlementServiceModule>();
        public CountedList<Percent> DailyRecords { get; } = new CountedList<Percent>();
    }

    /// <summary>
    /// Any building of a settlement; Owner is the settlement it is attached to.
    /// </summary>
    public abstract class SettlementModule : StaticEntity {
        internal Settlement Owner;
    }

    public interface ISettlementSquareModule : IStaticEntity {
        Option<Settlement> Settlement { get; }
    }

    public interface ISettlementServiceModule : IStaticEntity { }

    public sealed class SettlementHousingModule : SettlementModule, ISettlementSquareModule {
        public Option<Settlement> Settlement => Owner;
        public int Capacity => ((SettlementSquareProto)Prototype).Capacity;
        public int Residents { get; internal set; }
        public List<SettlementDecorationModule> Decorations { get; } = new List<SettlementDecorationModule>();
    }

    public sealed class SettlementDecorationModule : SettlementModule, ISettlementSquareModule {
        public Option<Settlement> Settlement => Owner;
        public int BonusRangeInBlocks => ((SettlementSquareProto)Prototype).BonusRangeInBlocks;
    }

    public sealed class SettlementServiceModule : SettlementModule, ISettlementServiceModule {
        public Option<Settlement> Settlement => Owner;
    }

    public sealed class SettlementIspModule : SettlementModule, ISettlementServiceModule {
        public Settlement Settlement => Owner;
    }

    public sealed class SettlementTransformer : SettlementModule, ISettlementServiceModule {
        public Settlement Settlement => Owner;
    }

    public sealed class SettlementFoodModule : SettlementModule {
        public Settlement Settlement => Owner;
    }

    public sealed class Hospital : SettlementModule {
        public Option<Settlement> Settlement => Owner;
    }

    public sealed class SettlementWasteModule : SettlementModule {
        public Settlement Settlement => Owner;
    }

    public sealed class Settlement {
        private readonly SettlementsManager m_manager;

        public Settlement(SettlementsManager manager, IEnumerable<PopNeedProto> needs) {
            m_manager = manager;
            AllNeeds = needs.Select(proto => new PopNeed(proto)).ToList();
        }

        public IReadOnlyList<PopNeed> AllNeeds { get; }
        public CountedList<ISettlementSquareModule> SquareModules { get; } = new CountedList<ISettlementSquareModule>();
        public IReadOnlyList<SettlementHousingModule> HousingModules => SquareModules.OfType<SettlementHousingModule>().ToList();
        public CountedList<SettlementFoodModule> AllFoodModules { get; } = new CountedList<SettlementFoodModule>();
        public CountedList<Hospital> AllHospitals { get; } = new CountedList<Hospital>();
        public CountedList<SettlementWasteModule> AllLandfillModules { get; } = new CountedList<SettlementWasteModule>();
        public CountedList<SettlementWasteModule> BioWasteModules { get; } = new CountedList<SettlementWasteModule>();
        public CountedList<SettlementWasteModule> RecyclablesModules { get; } = new CountedList<SettlementWasteModule>();
        public Dict<ProductProto, FoodData> FoodTypesMap { get; } = new Dict<ProductProto, FoodData>();
        public int Population => HousingModules.Sum(housing => housing.Residents);
        public int TotalHousingCapacity => HousingModules.Sum(housing => housing.Capacity);

        // State of the game's food, health, workforce and recycling, under the game's names.
        public Duration FoodDebtDuration { get; set; }
        public int NonSatisfiedFoodDebtDaysPops { get; set; }
        public int NumberOfWorkersWithheld { get; set; }
        public int MonthsOfFood { get; set; }
        public Percent m_foodCategoriesSatisfactionSumPerMonth;
        public Percent m_healthcareSumLastMonth;
        public Percent m_healthPenaltySumThisMonth;
        public readonly Dict<ProductProto, PartialQuantityLarge> m_recyclingBuffers = new Dict<ProductProto, PartialQuantityLarge>();
        public readonly Dict<ProductProto, PartialQuantityLarge> m_recyclingBuffersCache = new Dict<ProductProto, PartialQuantityLarge>();

        public sealed class FoodData {
            public CountedList<Percent> DailyRecords { get; } = new CountedList<Percent>();
        }

        /// <summary>
        /// Attaches a City Block or town service to this settlement and points it back here.
        /// </summary>
        public void AddModule(IStaticEntity module) {
            ((SettlementModule)module).Owner = this;
            ListOf(module).Add(module);
        }

        public void RemoveModule(IStaticEntity module) {
            ListOf(module).Remove(module);
            ((SettlementModule)module).Owner = null;
        }

        /// <summary>
        /// Moves every block and module of the other settlement here and takes the other out of the
        /// game. Needs' records and the food, health, workforce and recycling state are not moved.
        /// </summary>
        public void MergeIn(Settlement other) {
            IEnumerable<IList> lists = new IList[] {
                other.SquareModules, other.AllFoodModules, other.AllHospitals,
                other.AllLandfillModules, other.BioWasteModules, other.RecyclablesModules,
            }.Concat(other.AllNeeds.Select(need => need.ModulesProvidingTheNeed));
            foreach (IStaticEntity module in lists.SelectMany(list => list.Cast<IStaticEntity>()).ToList()) {
                other.RemoveModule(module);
                AddModule(module);
            }
            m_manager.Remove(other);
        }

        private IList ListOf(IStaticEntity module) {
            SettlementModuleProto proto = module.Prototype as SettlementModuleProto;
            switch (module) {
                case ISettlementSquareModule _: return SquareModules;
                case ISettlementServiceModule _: return AllNeeds.Single(need => need.Proto == proto.Need).ModulesProvidingTheNeed;
                case SettlementFoodModule _: return AllFoodModules;
                case Hospital _: return AllHospitals;
                default: return new IList[] { AllLandfillModules, BioWasteModules, RecyclablesModules }[(int)proto.Waste];
            }
        }
    }

    public sealed class SettlementsManager {
        private readonly List<Settlement> m_settlements = new List<Settlement>();

        /// <summary>
        /// The game's need prototypes; a settlement gets those there are when it is founded.
        /// </summary>
        public List<PopNeedProto> NeedProtos { get; } = new List<PopNeedProto> { SettlementProtos.Goods };

        public IReadOnlyList<Settlement> Settlements => m_settlements;

        public Settlement Found() {
            Settlement settlement = new Settlement(this, NeedProtos);
            m_settlements.Add(settlement);
            return settlement;
        }

        internal void Remove(Settlement settlement) { m_settlements.Remove(settlement); }

        // The stand-in derives its totals when read and simulates no workforce: nothing to recompute.
        public void RecalculateValues() { }

        public void UpdateWithheldWorkers() { }
    }

    /// <summary>
    /// Keeps the settlements of City Blocks and counts, per block, the town services standing in its
    /// four slots (the grid places right beside it).
    /// </summary>
    public sealed class SettlementSquareSlotBasedValidator {
        private readonly Dict<ISettlementSquareModule, int> m_attachedSlots = new Dict<ISettlementSquareModule, int>();
        private readonly StandInGame m_game;

        public SettlementSquareSlotBasedValidator(StandInGame game) {
            m_game = game;
            game.StaticEntityAddedEvent.AddNonSaveable(this, staticEntityAdded);
            game.StaticEntityRemovedEvent.AddNonSaveable(this, staticEntityRemoved);
            game.UpgradeToBePerformedEvent.AddNonSaveable(this, beforeUpgrade);
            game.UpgradeJustPerformedEvent.AddNonSaveable(this, afterUpgrade);
        }

        public EntityValidationResult CanRemove(ISettlementSquareModule square, EntityRemoveReason reason) {
            if (m_attachedSlots[square] > 0) {
                return EntityValidationResult.CreateError(Tr.RemovalError__HousingHasModuleAttached, null);
            }
            // The blocks left behind must still reach each other across the grid.
            List<ISettlementSquareModule> rest = square.Settlement.Value.SquareModules.Where(block => block != square).ToList();
            HashSet<ISettlementSquareModule> reached = new HashSet<ISettlementSquareModule>();
            Stack<ISettlementSquareModule> pending = new Stack<ISettlementSquareModule>(rest.Take(1));
            while (pending.Count > 0) {
                ISettlementSquareModule block = pending.Pop();
                if (reached.Add(block)) {
                    foreach (ISettlementSquareModule other in rest.Where(other => AreBeside(other.Position, block.Position))) {
                        pending.Push(other);
                    }
                }
            }
            return reached.Count == rest.Count
                ? EntityValidationResult.Success
                : EntityValidationResult.CreateError(Tr.RemovalError__NotContiguous, null);
        }

        internal static ISettlementSquareModule SlotOwner(IEnumerable<IStaticEntity> entities, Tile2i position) {
            return entities.OfType<ISettlementSquareModule>().FirstOrDefault(block => AreBeside(block.Position, position));
        }

        private static bool AreBeside(Tile2i left, Tile2i right) {
            int x = Math.Abs(left.X - right.X);
            int y = Math.Abs(left.Y - right.Y);
            return (x == SettlementSquareProto.WidthInTiles && y == 0) || (x == 0 && y == SettlementSquareProto.WidthInTiles);
        }

        /// <summary>
        /// A City Block joins the settlements of the blocks beside it, merging them, or founds one;
        /// a town service in a block's slot joins that block's settlement.
        /// </summary>
        private void staticEntityAdded(IStaticEntity entity) {
            ISettlementSquareModule square = entity as ISettlementSquareModule;
            if (square == null) {
                SlotOwner(m_game.Entities, entity.Position)?.Settlement.Value.AddModule(entity);
                countSlot(entity, 1);
                return;
            }
            List<Settlement> beside = m_game.Entities.OfType<ISettlementSquareModule>()
                .Where(block => AreBeside(block.Position, square.Position))
                .Select(block => block.Settlement.Value).Distinct().ToList();
            Settlement settlement = beside.Count == 0 ? m_game.SettlementsManager.Found() : beside[0];
            settlement.AddModule(square);
            foreach (Settlement other in beside.Skip(1)) {
                settlement.MergeIn(other);
            }
            m_attachedSlots.Add(square, 0);
        }

        private void staticEntityRemoved(IStaticEntity entity) {
            if (entity is ISettlementSquareModule square) {
                m_attachedSlots.Remove(square);
            } else {
                countSlot(entity, -1);
            }
        }

        private void beforeUpgrade(IUpgradableEntity entity) {
            countSlot((IStaticEntity)entity, -1);
        }

        private void afterUpgrade(IUpgradableEntity entity, IEntityProto previousProto) {
            if (entity is ISettlementSquareModule) {
                rebuildInternalState();
            } else {
                countSlot((IStaticEntity)entity, 1);
            }
        }

        private void rebuildInternalState() {
            foreach (ISettlementSquareModule block in m_attachedSlots.Keys.ToList()) {
                m_attachedSlots[block] = 0;
            }
            foreach (IStaticEntity entity in m_game.Entities) {
                countSlot(entity, 1);
            }
        }

        private void countSlot(IStaticEntity entity, int change) {
            ISettlementSquareModule owner = entity is ISettlementSquareModule ? null : SlotOwner(m_game.Entities, entity.Position);
            if (owner != null) {
                m_attachedSlots[owner] += change;
            }
        }
    }

    public sealed class SettlementModulesSlotBasedValidator {
        private readonly StandInGame m_game;

        public SettlementModulesSlotBasedValidator(StandInGame game) { m_game = game; }

        /// <summary>
        /// A town service is accepted only at a free slot beside a City Block.
        /// </summary>
        public EntityValidationResult CanAdd(LayoutEntityAddRequest request) {
            bool atFreeSlot = SettlementSquareSlotBasedValidator.SlotOwner(m_game.Entities, request.Position) != null &&
                !m_game.Entities.Any(entity => entity.Position == request.Position);
            return !(request.Proto is ISettlementModuleProto) || atFreeSlot
                ? EntityValidationResult.Success
                : EntityValidationResult.CreateError(Tr.AddError__NoFreeSlot, null);
        }
    }
}
