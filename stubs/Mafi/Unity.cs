// Stand-in for the host game's Unity side (Mafi.Unity, Mafi.Unity.InputControl): its asset lookup and
// its controls screen, with only what the mod calls and what the stand-in game needs to run it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Mafi.Localization;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Mafi.Unity {
    public interface IMain { }

    /// <summary>
    /// The game's own assets by path; a path it does not hold throws KeyNotFoundException.
    /// </summary>
    public sealed class AssetsDb {
        private readonly Dictionary<string, Object> m_assets = new Dictionary<string, Object>();

        public void Add(string path, Object asset) { m_assets[path] = asset; }

        public Texture2D GetSharedTexture(string path) { return (Texture2D)m_assets[path]; }

        public Sprite GetSharedSprite(string path) { return (Sprite)m_assets[path]; }
    }
}

namespace Mafi.Unity.InputControl {
    public enum KbCategory { KEYBOARD_NAV_GOBAL }

    public enum ShortcutMode { DEFAULT }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class KbAttribute : Attribute {
        public KbCategory Category;

        public KbAttribute(KbCategory category, string id, string name, string tooltip) {
            Category = category;
            Id = id;
            Name = name;
        }

        public string Id { get; }
        public string Name { get; }
        public string PrefsIdPrimary => "Kb." + Id + ".Primary";
        public string PrefsIdSecondary => "Kb." + Id + ".Secondary";
    }

    /// <summary>
    /// One key, written to its name and read back from it.
    /// </summary>
    public readonly record struct KeyBinding(KeyCode Key) {
        public KeyBinding UpdateSelfFrom(string value) {
            KeyCode key;
            return Enum.TryParse(value, out key) ? new KeyBinding(key) : this;
        }

        public bool AreSame(KeyBinding other) { return Key == other.Key; }

        public override string ToString() { return Key.ToString(); }
    }

    public sealed record KeyBindings(ShortcutMode Mode, KeyBinding Primary, KeyBinding Secondary) {
        public static KeyBindings FromKey(KbCategory category, ShortcutMode mode, KeyCode key) {
            return new KeyBindings(mode, new KeyBinding(key), default);
        }
    }

    /// <summary>
    /// What the controls screen lists: the categories and, per category, the bindings with their
    /// properties, which the screen reads and sets.
    /// </summary>
    public sealed class ShortcutsMap {
        [Kb(KbCategory.KEYBOARD_NAV_GOBAL, "PauseGame", "Pause", "Pauses or resumes the game.")]
        public KeyBindings PauseGame { get; set; } = KeyBindings.FromKey(KbCategory.KEYBOARD_NAV_GOBAL, ShortcutMode.DEFAULT, KeyCode.Space);

        public IEnumerable<KeyValuePair<KbCategory, LocStrFormatted>> Categories => new[] {
            new KeyValuePair<KbCategory, LocStrFormatted>(KbCategory.KEYBOARD_NAV_GOBAL, "Navigation".AsLoc()),
        };

        public IEnumerable<KeyValuePair<PropertyInfo, KbAttribute>> GetKeybindings(KbCategory category, IMain main) {
            return OwnBindings().Where(item => item.Value.Category == category);
        }

        public int GetKeybindingsCount(IMain main) { return OwnBindings().Count(); }

        internal static IEnumerable<KeyValuePair<PropertyInfo, KbAttribute>> OwnBindings() {
            return typeof(ShortcutsMap).GetProperties()
                .Where(property => property.IsDefined(typeof(KbAttribute)))
                .Select(property => new KeyValuePair<PropertyInfo, KbAttribute>(property, property.GetCustomAttribute<KbAttribute>()));
        }
    }

    /// <summary>
    /// The controls screen's edits: a rebind waits until Apply sets it on its property.
    /// </summary>
    public sealed class ShortcutsStorage {
        private readonly ShortcutsMap m_map;
        private readonly Dictionary<PropertyInfo, KeyBindings> m_pending = new Dictionary<PropertyInfo, KeyBindings>();

        public ShortcutsStorage(ShortcutsMap map) { m_map = map; }

        public void Rebind(PropertyInfo property, KeyBindings bindings) { m_pending[property] = bindings; }

        public void ApplyChanges() {
            foreach (KeyValuePair<PropertyInfo, KeyBindings> item in m_pending) {
                item.Key.SetValue(m_map, item.Value);
            }
            m_pending.Clear();
        }

        public void RestoreDefaults() {
            m_pending.Clear();
            ShortcutsMap defaults = new ShortcutsMap();
            foreach (KeyValuePair<PropertyInfo, KbAttribute> item in ShortcutsMap.OwnBindings()) {
                item.Key.SetValue(m_map, item.Key.GetValue(defaults));
            }
        }
    }
}
