/*
 * Loads PNG images embedded in the assembly into Unity textures and hands them out as textures or
 * sprites, keeping each result in a dictionary so later lookups reuse it. Load decodes race
 * portraits eagerly into the textures map, keyed by race Id, and Icon later wraps them in sprites.
 * Named icons and power icons are decoded lazily on their first request. Each decoding path reads
 * a manifest resource, copies it into memory and decodes it through the reflected LoadImage
 * method. The textures are marked to survive scene loads, so cached references stay usable across
 * scenes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace OriginalRaces
{
    /// <summary>
    /// Race portraits and icon sprites, loaded from embedded resources and
    /// cached.
    /// </summary>
    internal static class Portraits
    {
        /// <summary>
        /// Portrait textures keyed by race Id. Only Load fills this map; Get and Icon read it.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> textures =
            new Dictionary<string, Texture2D>();

        // Decode via the ImageConversion class reflectively.
        private static readonly MethodInfo LoadImage =
            typeof(ImageConversion).GetMethod("LoadImage",
                new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });

        /// <summary>
        /// Decodes one portrait for each entry in Races.All, from the resource named
        /// OriginalRaces.Portraits.&lt;Id&gt;.png. A race with no embedded file is logged and
        /// skipped, so Get and Icon return null for it. Calling Load again decodes everything again
        /// and replaces the stored entries.
        /// </summary>
        internal static void Load()
        {
            Assembly asm = typeof(Portraits).Assembly;
            foreach (RaceDef r in Races.All)
            {
                using (Stream s = asm.GetManifestResourceStream(
                    "OriginalRaces.Portraits." + r.Id + ".png"))
                {
                    if (s == null)
                    {
                        Plugin.Log.LogWarning("Portrait missing for " + r.Name);
                        continue;
                    }
                    // The resource stream is copied into memory because LoadImage takes a byte
                    // array, not a stream.
                    MemoryStream ms = new MemoryStream();
                    s.CopyTo(ms);
                    // The 2x2 size is a placeholder, because LoadImage resizes the texture to the
                    // PNG's dimensions. The true argument requests mipmaps, which the trilinear
                    // filter set below blends between.
                    Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                    tex.name = "OriginalRaces_" + r.Id;
                    tex.wrapMode = TextureWrapMode.Clamp;
                    // LoadImage is static, so the invoke target is null. The false argument leaves
                    // the decoded pixels readable on the CPU.
                    LoadImage.Invoke(null, new object[] { tex, ms.ToArray(), false });
                    tex.filterMode = FilterMode.Trilinear;
                    // Keeps the texture alive across scene loads, so the entry cached below is not
                    // left pointing at a destroyed object.
                    UnityEngine.Object.DontDestroyOnLoad(tex);
                    textures[r.Id] = tex;
                }
            }
        }

        /// <summary>
        /// Returns null for any id that Load never stored, including races whose portrait resource
        /// is missing.
        /// </summary>
        internal static Texture2D Get(string id)
        {
            Texture2D t;
            return textures.TryGetValue(id, out t) ? t : null;
        }

        /// <summary>
        /// Portrait sprites built by Icon, keyed by race Id; only non-null sprites are stored.
        /// </summary>
        private static readonly Dictionary<string, Sprite> icons =
            new Dictionary<string, Sprite>();

        /// <summary>
        /// Embedded icon sprite by name (Icons/&lt;name&gt;.png), cached.
        /// </summary>
        internal static Sprite IconSprite(string name)
        {
            Sprite cached;
            if (iconSprites.TryGetValue(name, out cached))
            {
                return cached;
            }
            Sprite result = null;
            // The resource name is OriginalRaces.Icons.<name>.png, with the name used exactly as
            // given.
            using (Stream s = typeof(Portraits).Assembly.GetManifestResourceStream(
                "OriginalRaces.Icons." + name + ".png"))
            {
                if (s != null)
                {
                    MemoryStream ms = new MemoryStream();
                    s.CopyTo(ms);
                    Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                    tex.name = "RotR_Icon_" + name;
                    tex.wrapMode = TextureWrapMode.Clamp;
                    LoadImage.Invoke(null, new object[] { tex, ms.ToArray(), false });
                    tex.filterMode = FilterMode.Trilinear;
                    UnityEngine.Object.DontDestroyOnLoad(tex);
                    // The sprite covers the whole decoded texture and has its pivot at the centre
                    // (0.5, 0.5).
                    result = Sprite.Create(tex,
                        new Rect(0, 0, tex.width, tex.height),
                        new Vector2(0.5f, 0.5f));
                }
            }
            iconSprites[name] = result; // null cached too: try once per icon
            return result;
        }

        /// <summary>
        /// Sprites returned by IconSprite, keyed by icon name; entries may be null.
        /// </summary>
        private static readonly Dictionary<string, Sprite> iconSprites =
            new Dictionary<string, Sprite>();

        /// <summary>
        /// Both maps are keyed by the enum value, and k.ToString() also forms the resource name
        /// OriginalRaces.Icons.&lt;k&gt;.png.
        /// </summary>
        private static readonly Dictionary<PowerKind, Texture2D> powerTex =
            new Dictionary<PowerKind, Texture2D>();
        private static readonly Dictionary<PowerKind, Sprite> powerSprites =
            new Dictionary<PowerKind, Sprite>();

        /// <summary>Draggable icon texture for a power (Icons/&lt;Kind&gt;.png).</summary>
        internal static Texture2D PowerTexture(PowerKind k)
        {
            Texture2D cached;
            if (powerTex.TryGetValue(k, out cached))
            {
                return cached;
            }
            using (Stream s = typeof(Portraits).Assembly.GetManifestResourceStream(
                "OriginalRaces.Icons." + k.ToString() + ".png"))
            {
                if (s == null)
                {
                    Plugin.Log.LogWarning("Power icon missing: " + k.ToString());
                    // Storing null makes later calls for this kind return from the cache check,
                    // without another resource lookup or warning.
                    powerTex[k] = null;
                    return null;
                }
                MemoryStream ms = new MemoryStream();
                s.CopyTo(ms);
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                tex.name = "RotR_Icon_" + k.ToString();
                tex.wrapMode = TextureWrapMode.Clamp;
                LoadImage.Invoke(null, new object[] { tex, ms.ToArray(), false });
                tex.filterMode = FilterMode.Trilinear;
                UnityEngine.Object.DontDestroyOnLoad(tex);
                cached = tex;
            }
            powerTex[k] = cached;
            return cached;
        }

        /// <summary>
        /// Wraps PowerTexture's result in a centred sprite. A null texture is not stored in
        /// powerSprites, but PowerTexture has already cached the null, so repeat calls stay cheap.
        /// </summary>
        internal static Sprite PowerIcon(PowerKind k)
        {
            Sprite cached;
            if (powerSprites.TryGetValue(k, out cached))
            {
                return cached;
            }
            Texture2D tex = PowerTexture(k);
            if (tex == null)
            {
                return null;
            }
            Sprite s = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                new Vector2(0.5f, 0.5f));
            s.name = "RotR_Icon_" + k.ToString();
            UnityEngine.Object.DontDestroyOnLoad(s);
            powerSprites[k] = s;
            return s;
        }

        /// <summary>Embedded portrait as a cached sprite.</summary>
        internal static Sprite Icon(string id)
        {
            Sprite cached;
            if (icons.TryGetValue(id, out cached))
            {
                return cached;
            }
            Texture2D tex = Get(id);
            // Unlike IconSprite, this method does not cache a missing portrait. A call made before
            // Load returns null, and a later call made after Load builds the sprite.
            if (tex == null)
            {
                return null;
            }
            Sprite s = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                new Vector2(0.5f, 0.5f));
            s.name = "OriginalRaces_" + id;
            UnityEngine.Object.DontDestroyOnLoad(s);
            icons[id] = s;
            return s;
        }
    }
}
