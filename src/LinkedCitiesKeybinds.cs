/*
 * Adds one rebindable shortcut to the game's controls settings under its own category. Apply
 * rewrites the shortcut attribute's category and loads any saved binding from PlayerPrefs. It then
 * postfixes ShortcutsMap so the category, its binding and the count appear in the settings list,
 * and postfixes ShortcutsStorage so saving and restoring defaults cover this binding too. Saved
 * values live in PlayerPrefs under the attribute's prefs ids, and a key is deleted whenever the
 * binding equals the default. BindingsApplied fires after each save so listeners can react to a
 * changed binding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Mafi.Localization;
using Mafi.Unity;
using Mafi.Unity.InputControl;
using UnityEngine;

namespace COISkylines {
    internal static class LinkedCitiesKeybinds {
        private const string HarmonyId = "ralsaVik.settlement-anarchy.vanilla-controls";
        private const string BindingId = "SettlementAnarchy.ToggleCityBlockGridSnapping";
        private const int FirstCustomCategory = 100;

        /// <summary>
        /// Static initializers run in textual order: ToggleAttribute needs ToggleProperty, and
        /// ControlsCategory must come before DefaultToggleBinding, which must come before the
        /// property initializer below, or the property would start as the default KeyBindings
        /// value.
        /// </summary>
        private static readonly PropertyInfo ToggleProperty =
            typeof(LinkedCitiesKeybinds).GetProperty(
                nameof(ToggleCityBlockGridSnapping), BindingFlags.Public | BindingFlags.Static)
            ?? throw new MissingMemberException(
                typeof(LinkedCitiesKeybinds).FullName, nameof(ToggleCityBlockGridSnapping));
        /// <summary>
        /// Single throws unless exactly one Kb attribute is on the property; this cached instance
        /// is the same object stored in Attributes, so the category written in Apply shows through
        /// both.
        /// </summary>
        private static readonly KbAttribute ToggleAttribute = ToggleProperty
            .GetCustomAttributes(typeof(KbAttribute), false)
            .Cast<KbAttribute>()
            .Single();

        private static readonly KeyValuePair<PropertyInfo, KbAttribute>[] Attributes = {
            new KeyValuePair<PropertyInfo, KbAttribute>(ToggleProperty, ToggleAttribute),
        };
        /// <summary>
        /// StableHash gives a value in 0..int.MaxValue, so the category lands in 100..1099 and is
        /// the same on every run for the same mod id; a hash of 123456789, for instance, gives 789
        /// and category 889.
        /// </summary>
        private static readonly KbCategory ControlsCategory = (KbCategory)(
            FirstCustomCategory + StableHash(ModConstants.ModId) % 1000);
        private static readonly KeyBindings DefaultToggleBinding = KeyBindings.FromKey(
            ControlsCategory, ShortcutMode.DEFAULT, KeyCode.G);

        private static Harmony s_harmony;

        public static event Action BindingsApplied;

        /// <summary>
        /// The built-in category here is only what the attribute is declared with; Apply replaces
        /// it with ControlsCategory before patching.
        /// </summary>
        [Kb(KbCategory.KEYBOARD_NAV_GOBAL, BindingId,
            "Toggle settlement grid snapping",
            "Enables or disables snapping while placing City Blocks or town services.")]
        public static KeyBindings ToggleCityBlockGridSnapping { get; set; } = DefaultToggleBinding;

        public static void Apply() {
            // A non-null s_harmony means patching already succeeded, so repeat calls do nothing.
            if (s_harmony != null) {
                return;
            }

            FieldInfo category = typeof(KbAttribute).GetField(
                nameof(KbAttribute.Category), BindingFlags.Public | BindingFlags.Instance)
                ?? throw new MissingFieldException(typeof(KbAttribute).FullName, nameof(KbAttribute.Category));
            // Writing the Category field of the cached attribute by reflection moves the shortcut
            // into the mod's category, which GetKeybindingsPostfix filters on.
            category.SetValue(ToggleAttribute, ControlsCategory);
            ToggleCityBlockGridSnapping = LoadBinding(ToggleAttribute, DefaultToggleBinding);

            s_harmony = new Harmony(HarmonyId);
            try {
                PatchPostfix(
                    AccessTools.PropertyGetter(typeof(ShortcutsMap), nameof(ShortcutsMap.Categories)),
                    nameof(CategoriesPostfix));
                PatchPostfix(
                    AccessTools.Method(typeof(ShortcutsMap), nameof(ShortcutsMap.GetKeybindings)),
                    nameof(GetKeybindingsPostfix));
                PatchPostfix(
                    AccessTools.Method(typeof(ShortcutsMap), nameof(ShortcutsMap.GetKeybindingsCount)),
                    nameof(GetKeybindingsCountPostfix));
                PatchPostfix(
                    AccessTools.Method(typeof(ShortcutsStorage), nameof(ShortcutsStorage.ApplyChanges)),
                    nameof(ApplyChangesPostfix));
                PatchPostfix(
                    AccessTools.Method(typeof(ShortcutsStorage), nameof(ShortcutsStorage.RestoreDefaults)),
                    nameof(RestoreDefaultsPostfix));
            } catch {
                // Removes whichever patches were applied before the failure and clears s_harmony
                // so a later Apply can start over.
                s_harmony.UnpatchAll(HarmonyId);
                s_harmony = null;
                throw;
            }
        }

        private static void PatchPostfix(MethodInfo original, string postfixName) {
            if (original == null) {
                // AccessTools returns null for a missing target, and the exception names the
                // postfix because the target's own name is not at hand.
                throw new MissingMethodException(postfixName);
            }
            s_harmony.Patch(original,
                postfix: new HarmonyMethod(typeof(LinkedCitiesKeybinds), postfixName));
        }

        private static void CategoriesPostfix(
            ref IEnumerable<KeyValuePair<KbCategory, LocStrFormatted>> __result) {
            __result = __result.Concat(new[] {
                new KeyValuePair<KbCategory, LocStrFormatted>(
                    ControlsCategory, "Settlement Anarchy (Mod)".AsLoc()),
            });
        }

        private static void GetKeybindingsPostfix(
            KbCategory category,
            IMain main,
            ref IEnumerable<KeyValuePair<PropertyInfo, KbAttribute>> __result) {
            // Only the mod's category gets the extra entry; every other category's list is
            // unchanged.
            __result = __result.Concat(Attributes.Where(item => item.Value.Category == category));
        }

        private static void GetKeybindingsCountPostfix(IMain main, ref int __result) {
            // The count is raised without a category filter because this method receives no
            // category.
            __result += Attributes.Length;
        }

        private static void ApplyChangesPostfix() {
            // Deletes keys that equal the default and writes the rest, then flushes PlayerPrefs
            // before listeners are notified.
            Persist(ToggleAttribute, ToggleCityBlockGridSnapping, DefaultToggleBinding);
            PlayerPrefs.Save();
            BindingsApplied?.Invoke();
        }

        private static void RestoreDefaultsPostfix() {
            // Only the in-memory binding is reset here; the stored prefs keys change on the next
            // ApplyChanges postfix.
            ToggleCityBlockGridSnapping = DefaultToggleBinding;
        }

        /// <summary>
        /// Each half starts from the default and is overwritten from its stored string only when
        /// that key exists; the mode always comes from the fallback.
        /// </summary>
        private static KeyBindings LoadBinding(KbAttribute attribute, KeyBindings fallback) {
            KeyBinding primary = fallback.Primary;
            if (PlayerPrefs.HasKey(attribute.PrefsIdPrimary)) {
                primary = primary.UpdateSelfFrom(
                    PlayerPrefs.GetString(attribute.PrefsIdPrimary, null));
            }

            KeyBinding secondary = fallback.Secondary;
            if (PlayerPrefs.HasKey(attribute.PrefsIdSecondary)) {
                secondary = secondary.UpdateSelfFrom(
                    PlayerPrefs.GetString(attribute.PrefsIdSecondary, null));
            }
            return new KeyBindings(fallback.Mode, primary, secondary);
        }

        private static void Persist(
            KbAttribute attribute, KeyBindings current, KeyBindings fallback) {
            PersistOne(attribute.PrefsIdPrimary, current.Primary, fallback.Primary);
            PersistOne(attribute.PrefsIdSecondary, current.Secondary, fallback.Secondary);
        }

        private static void PersistOne(
            string prefsId, KeyBinding current, KeyBinding fallback) {
            // Deleting the key instead of storing a default value means a later change to
            // DefaultToggleBinding still reaches players who never rebound the key.
            if (current.AreSame(fallback)) {
                PlayerPrefs.DeleteKey(prefsId);
            } else {
                PlayerPrefs.SetString(prefsId, current.ToString());
            }
        }

        private static int StableHash(string value) {
            unchecked {
                // Each character is XORed into the hash and the result multiplied, wrapping in
                // unchecked arithmetic; the final mask clears the sign bit so the value is never
                // negative and the modulo in ControlsCategory stays non-negative.
                int hash = (int)0x811C9DC5;
                for (int i = 0; i < value.Length; i++) {
                    hash = (hash ^ value[i]) * 0x01000193;
                }
                return hash & int.MaxValue;
            }
        }
    }
}
