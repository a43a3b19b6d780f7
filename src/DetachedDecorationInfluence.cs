using System;
using System.Collections.Generic;
using Mafi.Core.Buildings.Settlements;

namespace COISkylines
{
    /// <summary>
    /// Gives each housing block the decoration blocks whose range reaches it, by distance alone, so
    /// blocks off the grid or apart from each other still count.
    /// </summary>
    internal static class DetachedDecorationInfluence
    {
        private static SettlementsManager s_settlementsManager;

        public static bool IsDirty { get; private set; }

        public static void Initialize(SettlementsManager settlementsManager)
        {
            s_settlementsManager = settlementsManager;
            IsDirty = false;
        }

        public static void MarkDirty()
        {
            IsDirty = true;
        }

        public static void ReconcileIfDirty()
        {
            if (!IsDirty)
            {
                return;
            }

            IsDirty = false;
            List<SettlementDecorationModule> decorations = new List<SettlementDecorationModule>();
            foreach (Settlement settlement in s_settlementsManager.Settlements)
            {
                foreach (ISettlementSquareModule square in settlement.SquareModules)
                {
                    if (square is SettlementDecorationModule decoration)
                    {
                        decorations.Add(decoration);
                    }
                }
            }

            foreach (Settlement settlement in s_settlementsManager.Settlements)
            {
                foreach (SettlementHousingModule housing in settlement.HousingModules)
                {
                    housing.Decorations.Clear();
                    foreach (SettlementDecorationModule decoration in decorations)
                    {
                        if (Reaches(decoration, housing))
                        {
                            housing.Decorations.Add(decoration);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The range counts in block widths along either axis, from block to block; the current
        /// prototype's range is read, so an upgrade counts.
        /// </summary>
        private static bool Reaches(SettlementDecorationModule decoration, SettlementHousingModule housing)
        {
            int reach = decoration.BonusRangeInBlocks * SettlementSquareProto.WidthInTiles;
            return Math.Abs(decoration.Position.X - housing.Position.X) <= reach &&
                Math.Abs(decoration.Position.Y - housing.Position.Y) <= reach;
        }
    }
}
