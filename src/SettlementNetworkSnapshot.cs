/*
 * Totals the population, housing capacity and module counts of a list of settlements into one
 * snapshot, so a settlement network can be captured before and after an operation and the two
 * compared. Capture fills the totals, HasSameGameplayTotalsAs reports the first total that differs
 * as a readable message, and ToString prints every total for logging.
 */
using System;
using System.Collections.Generic;
using Mafi.Core.Buildings.Settlements;

namespace COISkylines
{
    internal sealed class SettlementNetworkSnapshot
    {
        public int SettlementCount { get; private set; }
        public int Population { get; private set; }
        public int HousingCapacity { get; private set; }
        public int Squares { get; private set; }
        public int HousingModules { get; private set; }
        public int GenericServiceModules { get; private set; }
        public int FoodModules { get; private set; }
        public int Hospitals { get; private set; }
        public int LandfillModules { get; private set; }
        public int BioWasteModules { get; private set; }
        public int RecyclablesModules { get; private set; }

        /// <summary>
        /// Sums each settlement's figures in one pass. Every addition is checked, so a total past
        /// int.MaxValue throws OverflowException instead of wrapping. An empty list gives a
        /// snapshot of zeros, and a null list throws. Example: settlements with populations 40 and
        /// 60 give Population 100.
        /// </summary>
        public static SettlementNetworkSnapshot Capture(IReadOnlyList<Settlement> settlements)
        {
            if (settlements == null) { throw new ArgumentNullException("settlements"); }
            SettlementNetworkSnapshot snapshot = new SettlementNetworkSnapshot();
            snapshot.SettlementCount = settlements.Count;
            for (int settlementIndex = 0; settlementIndex < settlements.Count; settlementIndex++)
            {
                Settlement settlement = settlements[settlementIndex];
                snapshot.Population = checked(snapshot.Population + settlement.Population);
                snapshot.HousingCapacity = checked(snapshot.HousingCapacity + settlement.TotalHousingCapacity);
                snapshot.Squares = checked(snapshot.Squares + settlement.SquareModules.Count);
                snapshot.HousingModules = checked(snapshot.HousingModules + settlement.HousingModules.Count);
                snapshot.FoodModules = checked(snapshot.FoodModules + settlement.AllFoodModules.Count);
                snapshot.Hospitals = checked(snapshot.Hospitals + settlement.AllHospitals.Count);
                snapshot.LandfillModules = checked(snapshot.LandfillModules + settlement.AllLandfillModules.Count);
                snapshot.BioWasteModules = checked(snapshot.BioWasteModules + settlement.BioWasteModules.Count);
                snapshot.RecyclablesModules = checked(snapshot.RecyclablesModules + settlement.RecyclablesModules.Count);
                // Service modules are counted once per need, so a module listed under two needs
                // adds two to GenericServiceModules.
                foreach (PopNeed need in settlement.AllNeeds)
                {
                    snapshot.GenericServiceModules = checked(
                        snapshot.GenericServiceModules + need.ModulesProvidingTheNeed.Count);
                }
            }
            return snapshot;
        }

        /// <summary>
        /// Compares the totals in a fixed order and stops at the first that differs, putting its
        /// name and both values in mismatch; on success mismatch is null. SettlementCount is not
        /// compared, so a change in the number of settlements alone still passes. Example:
        /// Population 100 here and 90 in other gives false with "Population changed from 100 to
        /// 90".
        /// </summary>
        public bool HasSameGameplayTotalsAs(SettlementNetworkSnapshot other, out string mismatch)
        {
            // A null other is reported as a mismatch rather than throwing.
            if (other == null) { mismatch = "after snapshot is null"; return false; }
            if (Population != other.Population) { mismatch = Difference("Population", Population, other.Population); return false; }
            if (HousingCapacity != other.HousingCapacity) { mismatch = Difference("HousingCapacity", HousingCapacity, other.HousingCapacity); return false; }
            if (Squares != other.Squares) { mismatch = Difference("Squares", Squares, other.Squares); return false; }
            if (HousingModules != other.HousingModules) { mismatch = Difference("HousingModules", HousingModules, other.HousingModules); return false; }
            if (GenericServiceModules != other.GenericServiceModules) { mismatch = Difference("GenericServiceModules", GenericServiceModules, other.GenericServiceModules); return false; }
            if (FoodModules != other.FoodModules) { mismatch = Difference("FoodModules", FoodModules, other.FoodModules); return false; }
            if (Hospitals != other.Hospitals) { mismatch = Difference("Hospitals", Hospitals, other.Hospitals); return false; }
            if (LandfillModules != other.LandfillModules) { mismatch = Difference("LandfillModules", LandfillModules, other.LandfillModules); return false; }
            if (BioWasteModules != other.BioWasteModules) { mismatch = Difference("BioWasteModules", BioWasteModules, other.BioWasteModules); return false; }
            if (RecyclablesModules != other.RecyclablesModules) { mismatch = Difference("RecyclablesModules", RecyclablesModules, other.RecyclablesModules); return false; }
            mismatch = null;
            return true;
        }

        /// <summary>
        /// Lists every total, including SettlementCount, on one line for log output.
        /// </summary>
        public override string ToString()
        {
            return "settlements=" + SettlementCount + ", population=" + Population +
                ", capacity=" + HousingCapacity + ", squares=" + Squares + ", housing=" + HousingModules +
                ", services=" + GenericServiceModules + ", food=" + FoodModules + ", hospitals=" + Hospitals +
                ", landfill=" + LandfillModules + ", biowaste=" + BioWasteModules + ", recyclables=" + RecyclablesModules;
        }

        /// <summary>
        /// Puts this snapshot's value as the before value and the other snapshot's as the after
        /// value.
        /// </summary>
        private static string Difference(string name, int before, int after)
        {
            return name + " changed from " + before + " to " + after;
        }
    }
}
