/*
 * Checks two helpers the merge relies on, the settlement snapshot comparison and the carryover
 * state, directly in a bare game without loading the mod.
 */
using System.Collections.Generic;
using Mafi;
using Mafi.Core;
using Mafi.Core.Buildings.Settlements;
using Mafi.Core.Entities.Static;
using Xunit;

namespace COISkylines.Tests
{
    /// <summary>
    /// The rules the merge rests on, where a fault would not show in the jobs' own tests.
    /// </summary>
    public sealed class RuleTests
    {
        [Fact]
        public void SnapshotReportsOnlyTheFirstTotalThatDiffers()
        {
            StandInGame game = new StandInGame();
            StaticEntity housing = game.Place(SettlementProtos.Housing, new Tile2i(0, 0));
            game.SetResidents(housing, 10);
            SettlementNetworkSnapshot before = SettlementNetworkSnapshot.Capture(game.SettlementsManager.Settlements);
            game.SetResidents(housing, 20);
            // Residents go from 10 to 20 and the block is upgraded, yet the message names only the
            // population change, the first difference found.
            game.Upgrade(housing);

            string mismatch;
            Assert.False(before.HasSameGameplayTotalsAs(SettlementNetworkSnapshot.Capture(game.SettlementsManager.Settlements), out mismatch));
            Assert.Equal("Population changed from 10 to 20", mismatch);
        }

        [Fact]
        public void CarryoverOfNoSettlementWritesNinetyNineMonthsOfFood()
        {
            StandInGame game = new StandInGame();
            game.Place(SettlementProtos.Housing, new Tile2i(0, 0));
            Settlement settlement = game.SettlementsManager.Settlements[0];

            // A carryover captured from an empty list and applied to a real settlement is expected
            // to set MonthsOfFood to 99.
            SettlementCarryoverState.Capture(new List<Settlement>()).ApplyTo(settlement);

            Assert.Equal(99, settlement.MonthsOfFood);
        }
    }
}
