/*
 * Installs a Harmony patch that replaces the game's City Block removal check. Apply patches each
 * [HarmonyPatch] class in this assembly once, and Remove undoes it. The patch class finds the
 * internal validator's CanRemove by name, and its prefix decides the result itself from the
 * validator's attached-slot index and the settlement's housing and town services.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Mafi.Core.Buildings.Settlements;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Validators;
using Mafi.Localization;

namespace COISkylines
{
    internal static class SettlementRemovalPatches
    {
        private const string HarmonyId = "ralsaVik.settlement-anarchy.removal-contiguity";
        /// <summary>
        /// Non-null while patches are applied, which stops Apply from patching twice.
        /// </summary>
        private static Harmony s_harmony;

        public static void Apply()
        {
            if (s_harmony != null) { return; }
            s_harmony = new Harmony(HarmonyId);
            try
            {
                s_harmony.PatchAll(typeof(SettlementRemovalPatches).Assembly);
            }
            catch
            {
                // If any patch fails, undo the ones already applied and clear the instance so a
                // later Apply can retry, then rethrow.
                s_harmony.UnpatchAll(HarmonyId);
                s_harmony = null;
                throw;
            }
        }

        public static void Remove()
        {
            if (s_harmony != null) { s_harmony.UnpatchAll(HarmonyId); s_harmony = null; }
        }
    }

    [HarmonyPatch]
    internal static class SettlementSquareCanRemovePatch
    {
        private const string ValidatorTypeName = "Mafi.Core.Buildings.Settlements.SettlementSquareSlotBasedValidator";

        /// <summary>
        /// Harmony calls this to find the method to patch. A missing type or method throws, which
        /// makes Apply roll back.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            Type validatorType = AccessTools.TypeByName(ValidatorTypeName) ?? throw new TypeLoadException(ValidatorTypeName);
            return AccessTools.Method(validatorType, "CanRemove",
                new[] { typeof(ISettlementSquareModule), typeof(EntityRemoveReason) }) ??
                throw new MissingMethodException(ValidatorTypeName, "CanRemove(ISettlementSquareModule, EntityRemoveReason)");
        }

        /// <summary>
        /// Always returns false, so the original CanRemove never runs and __result is the whole
        /// answer. Harmony injects the validator's private m_attachedSlots dictionary through the
        /// triple-underscore parameter.
        /// </summary>
        private static bool Prefix(
            [HarmonyArgument(0)] ISettlementSquareModule square,
            ref EntityValidationResult __result,
            Mafi.Collections.Dict<ISettlementSquareModule, int> ___m_attachedSlots)
        {
            if (square == null)
            {
                ModLog.Error("Removal validator received a null City Block.");
                __result = CreateInternalStateError();
                return false;
            }

            int attachedSlots;
            // A square missing from the index is treated as an internal state error and gets the
            // not-contiguous message, as a null square does.
            if (!___m_attachedSlots.TryGetValue(square, out attachedSlots))
            {
                ModLog.Error("Removal validator could not find the target City Block in its attached-slot index.");
                __result = CreateInternalStateError();
                return false;
            }

            if (attachedSlots > 0)
            {
                __result = EntityValidationResult.CreateError(AsFormatted(Mafi.Core.Tr.RemovalError__HousingHasModuleAttached), null);
                return false;
            }

            var settlement = square.Settlement;
            // Removing the only housing module of a settlement that still has a town service is
            // blocked with the same error as attached modules.
            if (square is SettlementHousingModule && settlement.HasValue &&
                settlement.Value.HousingModules.Count == 1 &&
                DetachedTownServiceRegistration.HasAnyTownService(settlement.Value))
            {
                __result = EntityValidationResult.CreateError(AsFormatted(Mafi.Core.Tr.RemovalError__HousingHasModuleAttached), null);
                return false;
            }

            __result = EntityValidationResult.Success;
            return false;
        }

        private static EntityValidationResult CreateInternalStateError()
        {
            return EntityValidationResult.CreateError(AsFormatted(Mafi.Core.Tr.RemovalError__NotContiguous), null);
        }

        private static LocStrFormatted AsFormatted(LocStr value)
        {
            return (LocStrFormatted)value;
        }
    }
}
