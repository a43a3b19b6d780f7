/*
 * Lets settlement modules be placed and tracked outside the game's slot rules by patching two
 * settlement validators, found by type name at patch time. The module-slot validator's CanAdd is
 * short-circuited to success while DetachedTownServiceRegistration reports a target settlement. On
 * the square-slot validator, adding a town service is routed to
 * DetachedTownServiceRegistration.TryAttach, and removal and both upgrade hooks are skipped for
 * town services. After that validator rebuilds its state, its attached-slot dictionary is passed
 * to ClearPhysicalOwnership. A missing type or method throws during patching rather than leaving a
 * hook silently unapplied.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Mafi.Core.Buildings.Settlements;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Entities.Validators;

namespace COISkylines {
    [HarmonyPatch]
    internal static class DetachedTownServicePlacementPatch {
        private const string ValidatorTypeName = "Mafi.Core.Buildings.Settlements.SettlementModulesSlotBasedValidator";

        /// <summary>
        /// Type.GetMethod looks CanAdd up by name alone, so it finds the method at any visibility,
        /// but it would throw AmbiguousMatchException if the type had a second CanAdd overload.
        /// </summary>
        static MethodBase TargetMethod() {
            Type validatorType = AccessTools.TypeByName(ValidatorTypeName)
                ?? throw new TypeLoadException(ValidatorTypeName);
            return validatorType.GetMethod("CanAdd", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                ?? throw new MissingMethodException(validatorType.FullName, "CanAdd(LayoutEntityAddRequest)");
        }

        private static bool Prefix(
            [HarmonyArgument(0)] LayoutEntityAddRequest request,
            ref EntityValidationResult __result) {
            // Any other proto, or no target settlement, returns true so the original validator
            // runs its normal slot checks.
            if (!(request.Proto is ISettlementModuleProto) || !DetachedTownServiceRegistration.HasTargetSettlement()) {
                return true;
            }
            // Returning false skips the original CanAdd, so the Success set here is what the
            // caller receives.
            __result = EntityValidationResult.Success;
            return false;
        }
    }

    [HarmonyPatch]
    internal static class DetachedTownServiceAddedPatch {
        static MethodBase TargetMethod() {
            return GetSquareValidatorMethod("staticEntityAdded");
        }

        private static bool Prefix([HarmonyArgument(0)] Mafi.Core.Entities.Static.IStaticEntity entity) {
            if (!DetachedTownServiceRegistration.IsTownService(entity)) {
                return true;
            }
            // The validator's own add logic is skipped for town services, so their attachment
            // rests on TryAttach alone.
            DetachedTownServiceRegistration.TryAttach(entity);
            return false;
        }

        /// <summary>
        /// Shared by all five square-validator patches; AccessTools.Method searches the type's
        /// methods by name at any visibility, and a null result is turned into an exception.
        /// </summary>
        internal static MethodInfo GetSquareValidatorMethod(string methodName) {
            Type validatorType = AccessTools.TypeByName(
                "Mafi.Core.Buildings.Settlements.SettlementSquareSlotBasedValidator")
                ?? throw new TypeLoadException("Mafi.Core.Buildings.Settlements.SettlementSquareSlotBasedValidator");
            return AccessTools.Method(validatorType, methodName)
                ?? throw new MissingMethodException(validatorType.FullName, methodName);
        }
    }

    [HarmonyPatch]
    internal static class DetachedTownServiceRemovedPatch {
        static MethodBase TargetMethod() {
            return DetachedTownServiceAddedPatch.GetSquareValidatorMethod("staticEntityRemoved");
        }

        private static bool Prefix([HarmonyArgument(0)] Mafi.Core.Entities.Static.IStaticEntity entity) {
            // True lets the original removal run; town services bypass it, matching the add that
            // the patch above bypasses.
            return !DetachedTownServiceRegistration.IsTownService(entity);
        }
    }

    [HarmonyPatch]
    internal static class DetachedTownServiceBeforeUpgradePatch {
        static MethodBase TargetMethod() {
            return DetachedTownServiceAddedPatch.GetSquareValidatorMethod("beforeUpgrade");
        }

        private static bool Prefix([HarmonyArgument(0)] Mafi.Core.Entities.IUpgradableEntity entity) {
            // An upgradable entity that is not a static entity cannot be checked as a town
            // service, so the null test sends it to the original upgrade handling.
            var staticEntity = entity as Mafi.Core.Entities.Static.IStaticEntity;
            return staticEntity == null || !DetachedTownServiceRegistration.IsTownService(staticEntity);
        }
    }

    [HarmonyPatch]
    internal static class DetachedTownServiceAfterUpgradePatch {
        static MethodBase TargetMethod() {
            return DetachedTownServiceAddedPatch.GetSquareValidatorMethod("afterUpgrade");
        }

        private static bool Prefix([HarmonyArgument(0)] Mafi.Core.Entities.IUpgradableEntity entity) {
            var staticEntity = entity as Mafi.Core.Entities.Static.IStaticEntity;
            return staticEntity == null || !DetachedTownServiceRegistration.IsTownService(staticEntity);
        }
    }

    [HarmonyPatch]
    internal static class DetachedTownServiceRebuildPatch {
        static MethodBase TargetMethod() {
            return DetachedTownServiceAddedPatch.GetSquareValidatorMethod("rebuildInternalState");
        }

        /// <summary>
        /// The three-underscore parameter makes Harmony inject the validator's private
        /// m_attachedSlots field, read after rebuildInternalState has run.
        /// </summary>
        private static void Postfix(
            Mafi.Collections.Dict<ISettlementSquareModule, int> ___m_attachedSlots) {
            DetachedTownServiceRegistration.ClearPhysicalOwnership(___m_attachedSlots);
        }
    }
}
