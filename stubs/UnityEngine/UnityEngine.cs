// Stand-in for Unity: only the types and members that the mod calls, doing the plain work they name.
using System.Collections.Generic;

namespace UnityEngine {
    public class Object {
        public string name { get; set; }
    }

    public enum TextureFormat { RGBA32 }

    public enum TextureWrapMode { Clamp }

    public enum FilterMode { Bilinear }

    public enum KeyCode { None, G, H, Space }

    public readonly record struct Rect(float x, float y, float width, float height);

    public readonly record struct Vector2(float x, float y);

    public sealed class Texture2D : Object {
        /// <summary>
        /// The format and mipChain arguments are ignored here, unlike Unity, which uses them.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) {
            Reinitialize(width, height);
        }

        public int width { get; private set; }
        public int height { get; private set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }

        public bool Reinitialize(int width, int height) {
            this.width = width;
            this.height = height;
            return true;
        }
    }

    public sealed class Sprite : Object {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// Rect and pivot are ignored here, unlike Unity, whose sprite keeps them.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) {
            return new Sprite { texture = texture };
        }
    }

    /// <summary>
    /// Kept in memory for the process; Save has nothing to write.
    /// </summary>
    public static class PlayerPrefs {
        private static readonly Dictionary<string, string> s_values = new Dictionary<string, string>();

        public static bool HasKey(string key) { return s_values.ContainsKey(key); }

        public static string GetString(string key, string defaultValue) {
            string value;
            return s_values.TryGetValue(key, out value) ? value : defaultValue;
        }

        public static void SetString(string key, string value) { s_values[key] = value; }

        public static void DeleteKey(string key) { s_values.Remove(key); }

        public static void Save() { }
    }
}
