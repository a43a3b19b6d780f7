using System.Collections.Generic;
using Mafi.Collections;
using Mafi.Core.Buildings.Settlements;
using Mafi.Core.Entities.Static;

namespace COISkylines
{
    /// <summary>
    /// Attaches town services to the target settlement, the one the network merges into, instead of
    /// to the City Block whose slot they stand in.
    /// </summary>
    internal static class DetachedTownServiceRegistration
    {
        /// <summary>
        /// Services added while there was no target; the next ReconcileAll attaches them.
        /// </summary>
        private static readonly List<IStaticEntity> s_pendingServices = new List<IStaticEntity>();
        private static SettlementsManager s_settlementsManager;
        private static Settlement s_targetSettlement;

        /// <summary>
        /// Called by the mod's start; what was held from an earlier game is dropped, and the target
        /// is found on the first refresh.
        /// </summary>
        public static void Initialize(SettlementsManager settlementsManager)
        {
            s_settlementsManager = settlementsManager;
            s_pendingServices.Clear();
            s_targetSettlement = null;
        }

        public static bool HasTargetSettlement()
        {
            return s_targetSettlement != null;
        }

        /// <summary>
        /// City Blocks are settlement modules too, but they are never town services.
        /// </summary>
        public static bool IsTownService(IStaticEntity entity)
        {
            return !(entity is ISettlementSquareModule) && entity.Prototype is ISettlementModuleProto;
        }

        public static void TryAttach(IStaticEntity entity)
        {
            if (s_targetSettlement == null)
            {
                s_pendingServices.Add(entity);
                return;
            }

            s_targetSettlement.AddModule(entity);
        }

        /// <summary>
        /// No block holds a slot, so none is kept from being removed by a town service.
        /// </summary>
        public static void ClearPhysicalOwnership(Dict<ISettlementSquareModule, int> attachedSlots)
        {
            foreach (ISettlementSquareModule square in new List<ISettlementSquareModule>(attachedSlots.Keys))
            {
                attachedSlots[square] = 0;
            }
        }

        /// <summary>
        /// The target is the settlement whose square has the lowest entity id, as in
        /// SettlementNetworkController; there is none while no settlement has a square.
        /// </summary>
        public static void RefreshTargetSettlement()
        {
            s_targetSettlement = null;
            int lowest = int.MaxValue;
            foreach (Settlement settlement in s_settlementsManager.Settlements)
            {
                foreach (ISettlementSquareModule square in settlement.SquareModules)
                {
                    if (square.Id.Value < lowest)
                    {
                        lowest = square.Id.Value;
                        s_targetSettlement = settlement;
                    }
                }
            }
        }

        /// <summary>
        /// Services removed while they waited are dropped.
        /// </summary>
        public static void ReconcileAll()
        {
            RefreshTargetSettlement();
            if (s_targetSettlement == null)
            {
                return;
            }

            foreach (IStaticEntity service in s_pendingServices)
            {
                if (!service.IsDestroyed)
                {
                    s_targetSettlement.AddModule(service);
                }
            }

            s_pendingServices.Clear();
        }

        public static bool HasAnyTownService(Settlement settlement)
        {
            foreach (PopNeed need in settlement.AllNeeds)
            {
                if (need.ModulesProvidingTheNeed.Count > 0)
                {
                    return true;
                }
            }

            return settlement.AllFoodModules.Count > 0 || settlement.AllHospitals.Count > 0 ||
                settlement.AllLandfillModules.Count > 0 || settlement.BioWasteModules.Count > 0 ||
                settlement.RecyclablesModules.Count > 0;
        }
    }
}
