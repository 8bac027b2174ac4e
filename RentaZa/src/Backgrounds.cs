using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace RentaZa
{
    /// <summary>The panel's background art, one texture per race (keyed by id).</summary>
    internal static class Backgrounds
    {
        // Size of the source images.
        internal const float ImgW = 2400f;
        internal const float ImgH = 1350f;

        // Margin around the frame in the source images.
        internal const float MarginX = 240f;
        internal const float MarginY = 135f;

        /// <summary>Folder for a race's replacement art, as a PNG or a JPG.</summary>
        internal static string CustomFolder =>
            Path.Combine(BepInEx.Paths.ConfigPath, "RentaZa", "Backgrounds");

        /// <summary>
        /// The three-argument overload; passing true afterwards frees the texture's CPU-side copy
        /// of the pixels.
        /// </summary>
        private static readonly MethodInfo LoadImage = typeof(ImageConversion)
            .GetMethod("LoadImage", new Type[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });

        internal enum Style
        {
            // The embedded aligned art.
            AlignedSky,

            // An embedded illustrated scene.
            Illustration,

            // A designer's own PNG or JPG from the config folder.
            Custom,
        }

        /// <summary>
        /// Keyed by race. A null texture is cached too, so a race without art is not searched for
        /// again.
        /// </summary>
        private static readonly Dictionary<string, (Texture2D, Style)> cache =
            new Dictionary<string, (Texture2D, Style)>();

        /// <summary>
        /// A race not listed, and a null race, gets the default point.
        /// </summary>
        internal static Vector2 IllustrationAnchor(string race)
        {
            switch (race)
            {
                case "frostborn":   return new Vector2(0.5382775f, 0.40063763f);
                case "dwegir":      return new Vector2(0.4958134f, 0.54835284f);
                case "wildwood":    return new Vector2(0.4348086f, 0.4410202f);
                case "hearthfolk":  return new Vector2(0.50119615f, 0.37407014f);
                case "runeblood":   return new Vector2(0.5f, 0.38257173f);
                case "mirewalkers": return new Vector2(0.5f, 0.34750265f);
                case "ashkin":      return new Vector2(0.5f, 0.35281616f);
                default:            return new Vector2(0.5065789f, 0.46971306f);
            }
        }

        private static Texture2D FromBytes(byte[] data)
        {
            // The 2x2 size is a placeholder; a successful LoadImage resizes the texture to the
            // image. HideAndDontSave keeps the cached texture from being unloaded with unused
            // assets.
            Texture2D t = new Texture2D(2, 2, TextureFormat.RGB24, false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.hideFlags = HideFlags.HideAndDontSave;
            if ((bool)LoadImage.Invoke(null, new object[] { t, data, true }))
                return t;
            // A failed decode leaves no texture behind and yields null.
            UnityEngine.Object.Destroy(t);
            return null;
        }

        /// <summary>An embedded image, by race and extension.</summary>
        private static Texture2D FromResource(string race, string extension)
        {
            // For example "RentaZa.Backgrounds.dwegir.art.jpg". A missing resource gives a null
            // stream, and null is returned.
            using (Stream s = typeof(Backgrounds).Assembly.GetManifestResourceStream(
                "RentaZa.Backgrounds." + race + extension))
            {
                if (s != null)
                    using (MemoryStream ms = new MemoryStream())
                    {
                        s.CopyTo(ms);
                        return FromBytes(ms.ToArray());
                    }
            }

            return null;
        }

        internal static Texture2D Get(string race, out Style style)
        {
            // The style stays AlignedSky whenever null is returned.
            style = Style.AlignedSky;
            if (race == null)
                return null;
            if (cache.TryGetValue(race, out var hit))
            {
                style = hit.Item2;
                return hit.Item1;
            }

            // A file the designer dropped in the config folder replaces the
            // embedded art for that race.
            try
            {
                // The extensions are tried in this order. A file that fails to decode falls
                // through to the next one, but an exception ends the search and falls back to the
                // embedded art.
                string[] exts = { ".png", ".jpg", ".jpeg" };
                for (int i = 0; i < exts.Length; i++)
                {
                    string path = Path.Combine(CustomFolder, race + exts[i]);
                    if (!File.Exists(path))
                        continue;

                    Texture2D custom = FromBytes(File.ReadAllBytes(path));
                    if (custom != null)
                    {
                        style = Style.Custom;
                        // Once cached, a file changed later is not read again while the process
                        // runs.
                        cache[race] = (custom, style);
                        return custom;
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Custom talent background for {race}: {e.Message}");
            }

            // An embedded illustration first, then the plain aligned art.
            Texture2D t = null;
            try { t = FromResource(race, ".art.jpg"); }
            catch (Exception e) { Plugin.Log.LogWarning($"Illustrated talent background for {race}: {e.Message}"); }
            if (t != null)
                style = Style.Illustration;
            else
                try { t = FromResource(race, ".jpg"); }
                catch (Exception e) { Plugin.Log.LogWarning($"Talent background for {race}: {e.Message}"); }
            // Reached for both embedded outcomes, including null.
            cache[race] = (t, style);
            return t;
        }
    }
}
