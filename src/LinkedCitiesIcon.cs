/*
 * Serves a custom toolbar icon from an embedded PNG in place of the game's asset lookup. Two
 * Harmony prefixes on AssetsDb pass the requested path to LinkedCitiesIconAssets, which answers
 * only the exact string CityBlockSnapTogglePath; anything else falls through to the game's own
 * lookup. The texture is decoded on first request and cached in a static field, and the sprite is
 * built once from that cached texture, so both lookups share one Texture2D. Decoding goes through
 * Unity's ImageConversion.LoadImage, found by reflection and cached.
 */
using System;
using System.IO;
using System.Reflection;
using HarmonyLib;
using Mafi.Unity;
using UnityEngine;

namespace COISkylines {
    internal static class LinkedCitiesIconAssets {
        public const string CityBlockSnapTogglePath = "SettlementAnarchy/Ui/CityBlockSnapToggle";
        private const string CityBlockSnapToggleResource =
            "COISkylines.Assets.settlement-anarchy-toolbar-blocky-v2.png";

        private static Texture2D s_texture;
        private static Sprite s_sprite;
        private static MethodInfo s_loadImageMethod;

        public static bool TryGetTexture(string path, out Texture2D texture) {
            if (!string.Equals(path, CityBlockSnapTogglePath, StringComparison.Ordinal)) {
                texture = null;
                return false;
            }

            // The ?? assignment loads only while s_texture is null; if LoadTexture throws, nothing
            // is cached and the next request tries again.
            texture = s_texture ?? (s_texture = LoadTexture());
            return true;
        }

        public static bool TryGetSprite(string path, out Sprite sprite) {
            if (!string.Equals(path, CityBlockSnapTogglePath, StringComparison.Ordinal)) {
                sprite = null;
                return false;
            }

            if (s_sprite == null) {
                Texture2D texture;
                // The path was already checked to match, so this call always returns true and
                // fills texture.
                TryGetTexture(path, out texture);
                s_sprite = Sprite.Create(
                    texture,
                    new Rect(0f, 0f, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f));
                s_sprite.name = "Settlement Anarchy - City Block snapping";
            }
            sprite = s_sprite;
            return true;
        }

        private static Texture2D LoadTexture() {
            Assembly assembly = typeof(LinkedCitiesIconAssets).Assembly;
            using (Stream stream = assembly.GetManifestResourceStream(CityBlockSnapToggleResource)) {
                if (stream == null) {
                    throw new InvalidOperationException(
                        "Missing embedded City Block snapping icon: " + CityBlockSnapToggleResource);
                }

                // Stream.Read may return fewer bytes than asked, so the loop keeps reading until
                // the buffer is full; a return of zero before then means the resource is shorter
                // than its reported Length.
                byte[] bytes = new byte[stream.Length];
                int offset = 0;
                while (offset < bytes.Length) {
                    int read = stream.Read(bytes, offset, bytes.Length - offset);
                    if (read <= 0) {
                        throw new EndOfStreamException(CityBlockSnapToggleResource);
                    }
                    offset += read;
                }

                // The 2x2 size is a placeholder; LoadImage replaces the texture's size and pixels
                // with those of the decoded image.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                texture.name = "Settlement Anarchy - City Block snapping";
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.filterMode = FilterMode.Bilinear;
                if (!LoadImage(texture, bytes)) {
                    throw new InvalidOperationException(
                        "Unity could not decode the City Block snapping icon.");
                }
                return texture;
            }
        }

        private static bool LoadImage(Texture2D texture, byte[] bytes) {
            if (s_loadImageMethod == null) {
                // Loading the type by assembly-qualified name avoids a compile-time reference to
                // the image conversion module; the true argument makes a missing type throw
                // instead of returning null.
                Type imageConversionType = Type.GetType(
                    "UnityEngine.ImageConversion, UnityEngine.ImageConversionModule", true);
                s_loadImageMethod = imageConversionType.GetMethod(
                    "LoadImage",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) },
                    null)
                    ?? throw new MissingMethodException(imageConversionType.FullName,
                        "LoadImage(Texture2D, byte[], bool)");
            }
            // The final false is LoadImage's markNonReadable argument, which keeps the pixel data
            // readable on the CPU after upload.
            return (bool)s_loadImageMethod.Invoke(null, new object[] { texture, bytes, false });
        }
    }

    [HarmonyPatch(typeof(AssetsDb))]
    [HarmonyPatch("GetSharedTexture")]
    internal static class LinkedCitiesTexturePatch {
        /// <summary>
        /// Returning false skips AssetsDb.GetSharedTexture and hands back the embedded icon;
        /// unmatched paths return true and the game resolves them normally. A load failure throws
        /// out of this prefix to the caller.
        /// </summary>
        private static bool Prefix([HarmonyArgument(0)] string path, ref Texture2D __result) {
            Texture2D texture;
            if (!LinkedCitiesIconAssets.TryGetTexture(path, out texture)) {
                return true;
            }
            __result = texture;
            return false;
        }
    }

    [HarmonyPatch(typeof(AssetsDb))]
    [HarmonyPatch("GetSharedSprite")]
    internal static class LinkedCitiesSpritePatch {
        private static bool Prefix([HarmonyArgument(0)] string path, ref Sprite __result) {
            Sprite sprite;
            if (!LinkedCitiesIconAssets.TryGetSprite(path, out sprite)) {
                return true;
            }
            __result = sprite;
            return false;
        }
    }
}
