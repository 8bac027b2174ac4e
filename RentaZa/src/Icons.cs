/*
 * Loads the talent icons and serves them by id. Load decodes each embedded PNG into a texture
 * keyed by its short name, then draws the disc, ring and glow shapes. Get and ForNode ask ItemIcon
 * for item icons. A name not yet seen goes into pending and returns null, so the caller uses its
 * fallback. CopyPending later copies those icons out of ObjectDB sprites once its items exist, and
 * the result is stored in items, even when null.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace RentaZa
{
    // Talent icons: PNGs embedded in the assembly, a few drawn shapes, and item icons copied out of the ObjectDB.
    internal static class Icons
    {
        private const string ResourcePrefix = "RentaZa.Icons.";

        internal static Texture2D Circle;
        internal static Texture2D Ring;
        internal static Texture2D TalentRing;
        internal static Texture2D White;
        internal static Texture2D Glow;

        /// <summary>
        /// Embedded PNG textures, filled by Load; Get finds nothing here before Load runs.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> tex = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Found by reflection with the (Texture2D, byte[], bool) signature and invoked as a static
        /// method; the false passed as the third argument leaves the texture readable.
        /// </summary>
        private static readonly MethodInfo LoadImage = typeof(ImageConversion).GetMethod("LoadImage", new System.Type[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });

        // talents of the support and defence trees that show an item's icon instead of their drawn one
        private static readonly Dictionary<string, string> ItemFor = new Dictionary<string, string>
        {
            { "Woodcutting", "AxeBronze" },
            { "Light Logs", "Wood" },
            { "Woodpile", "RoundLog" },
            { "Good Grain", "FineWood" },
            { "Seed Saver", "PineCone" },
            { "Berry Mastery", "Raspberry" },
            { "Cloudberry Hunter", "Cloudberry" },
            { "Bush Sense", "Blueberries" },
            { "Herbalist", "Thistle" },
            { "Mushroom Lore", "Mushroom" },
            { "Crop Yield", "Carrot" },
            { "Seed Yield", "CarrotSeeds" },
            { "Sow the Row", "Cultivator" },
            { "Light Tools", "Hoe" },
            { "Quick Reload", "CrossbowArbalest" },
            { "Kept Loaded", "BoltIron" },
        };
        /// <summary>
        /// Copied item icons by item name; a null value records a copy that found nothing, which
        /// stops the name from being queued again.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> items = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Item names asked for before they could be copied; being a set, a name asked for many
        /// times is queued once.
        /// </summary>
        private static readonly HashSet<string> pending = new HashSet<string>();

        internal static void Load()
        {
            Assembly asm = typeof(Icons).Assembly;
            foreach (string res in asm.GetManifestResourceNames())
            {
                if (!res.StartsWith(ResourcePrefix) || !res.EndsWith(".png")) continue;
                using (Stream s = asm.GetManifestResourceStream(res))
                using (MemoryStream ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    // The 2x2 size is only a placeholder, because LoadImage resizes the texture to
                    // the PNG's own size; mipmaps are on for these.
                    Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                    t.wrapMode = TextureWrapMode.Clamp;
                    // HideAndDontSave keeps the texture out of the scene and out of unused-asset
                    // unloading, so it lives as long as these static fields.
                    t.hideFlags = HideFlags.HideAndDontSave;
                    LoadImage.Invoke(null, new object[] { t, ms.ToArray(), false });
                    // The key drops the prefix and ".png": "RentaZa.Icons.fire.png" is
                    // stored as "fire".
                    tex[res.Substring(ResourcePrefix.Length, res.Length - ResourcePrefix.Length - 4)] = t;
                }
            }
            // At size 128 the radius is 63, so Ring's band starts 63 * 0.12 ≈ 7.6 pixels inside
            // the edge and TalentRing's starts about 4.1 pixels inside.
            Circle = MakeCircle(128, 0f);
            Ring = MakeCircle(128, 0.12f);
            TalentRing = MakeCircle(128, 0.065f);
            Glow = MakeGlow(128);
            White = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
            White.SetPixel(0, 0, Color.white);
            White.Apply();
        }

        // "item:Name" uses an item's icon; "item:Name|fallback" falls back to another id when the item has none yet.
        internal static Texture2D Get(string id)
        {
            if (id == null) return null;
            if (id.StartsWith("item:"))
            {
                int bar = id.IndexOf('|');
                // For "item:Raspberry|berry" the bar is at 14, the item looked up is Substring(5,
                // 9) = "Raspberry", and "berry" is the fallback id. The fallback goes back through
                // Get, so it may itself be another "item:" id.
                Texture2D icon = ItemIcon(bar < 0 ? id.Substring(5) : id.Substring(5, bar - 5));
                // The object cast makes this a plain reference test instead of Unity's overloaded
                // null check. A stored null, or a name only just queued, sends the lookup to the
                // fallback.
                if ((object)icon == null && bar >= 0) return Get(id.Substring(bar + 1));
                return icon;
            }
            Texture2D t;
            return tex.TryGetValue(id, out t) ? t : null;
        }

        internal static Texture2D ForNode(Node n)
        {
            if (n == null) return null;
            // Only nodes of these two trees consult ItemFor; every other node shows its own Icon
            // id.
            if (n.Tree != null && (n.Tree.Id == HearthBranches.TreeId || n.Tree.Id == FrostString.TreeId))
            {
                string item;
                // Until the item icon has been copied, or when no item was found, the node's own
                // icon is shown.
                if (ItemFor.TryGetValue(n.Name, out item)) return ItemIcon(item) ?? Get(n.Icon);
            }
            return Get(n.Icon);
        }

        private static Texture2D ItemIcon(string name)
        {
            Texture2D t;
            // TryGetValue also succeeds for a stored null, so a failed copy is not queued again
            // and is never retried.
            if (items.TryGetValue(name, out t)) return t;
            pending.Add(name);
            return null;
        }

        // Item icons can only be copied once the ObjectDB holds its items.
        internal static void CopyPending()
        {
            // When ObjectDB is missing or still empty, this returns with nothing dequeued, and the
            // names wait for a later call.
            if (pending.Count == 0) return;
            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_items == null || db.m_items.Count == 0) return;
            // Enumerates a copy because names are removed from the set inside the loop.
            foreach (string name in new List<string>(pending))
            {
                pending.Remove(name);
                Copy(name);
            }
        }

        private static Texture2D Copy(string name)
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_items == null || db.m_items.Count == 0) return null;
            Texture2D result = null;
            try
            {
                Sprite sprite = db.GetItemPrefab(name)?.GetComponent<ItemDrop>()?.m_itemData?.GetIcon();
                if (sprite != null && sprite.texture != null)
                {
                    Texture2D src = sprite.texture;
                    Rect rect = sprite.textureRect;
                    // Pixel size of the sprite's area in its texture, rounded and at least 1.
                    int w = Mathf.Max(1, Mathf.RoundToInt(rect.width));
                    int h = Mathf.Max(1, Mathf.RoundToInt(rect.height));
                    // The copy goes through a render texture and ReadPixels, which works without
                    // reading the source texture's pixels on the CPU.
                    RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
                    RenderTexture previous = RenderTexture.active;
                    // Scale and offset are in UV units, so only the sprite's area fills rt. For a
                    // 1024-wide atlas and a rect at x 256, 128 wide, the scale is 0.125 and the
                    // offset is 0.25.
                    Graphics.Blit(src, rt, new Vector2(rect.width / src.width, rect.height / src.height), new Vector2(rect.x / src.width, rect.y / src.height));
                    // ReadPixels reads from the active render texture, so rt is made active for
                    // it. The previous one is restored afterwards.
                    RenderTexture.active = rt;
                    result = new Texture2D(w, h, TextureFormat.RGBA32, false);
                    result.wrapMode = TextureWrapMode.Clamp;
                    result.hideFlags = HideFlags.HideAndDontSave;
                    result.ReadPixels(new Rect(0f, 0f, w, h), 0, 0);
                    result.Apply();
                    RenderTexture.active = previous;
                    RenderTexture.ReleaseTemporary(rt);
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("Item icon " + name + ": " + ex.Message);
                result = null;
            }
            if (result == null) Plugin.Log.LogInfo("Talent icon: no item called " + name + ", the drawn icon stays.");
            // Caching null as well keeps ItemIcon from queueing a name that has already been
            // tried.
            items[name] = result;
            return result;
        }

        private static Texture2D MakeGlow(int size)
        {
            Texture2D t = new Texture2D(size, size, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            t.wrapMode = TextureWrapMode.Clamp;
            float radius = size / 2f;
            float center = size / 2f - 0.5f;
            Color[] px = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // d is the distance from the centre as a share of the 64-pixel radius. Alpha
                    // is (1 - d)^2.2, so a pixel halfway out gets 0.5^2.2 ≈ 0.22, and the edge and
                    // beyond get 0.
                    float d = Mathf.Sqrt((x - center) * (x - center) + (y - center) * (y - center)) / radius;
                    px[y * size + x] = new Color(1f, 1f, 1f, Mathf.Pow(Mathf.Clamp01(1f - d), 2.2f));
                }
            }
            t.SetPixels(px);
            t.Apply();
            return t;
        }

        // ring is the band's width as a share of the radius; 0 draws a filled disc
        private static Texture2D MakeCircle(int size, float ring)
        {
            Texture2D t = new Texture2D(size, size, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            t.wrapMode = TextureWrapMode.Clamp;
            float radius = size / 2f - 1f;
            float center = size / 2f - 0.5f;
            Color[] px = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float d = Mathf.Sqrt((x - center) * (x - center) + (y - center) * (y - center));
                    // Gives a one-pixel soft edge: with radius 63, d = 62.5 gives alpha 1 and d =
                    // 63.5 gives alpha 0.
                    float a = Mathf.Clamp01(radius - d + 0.5f);
                    // Fades the inside in the same way at radius * (1 - ring). For ring 0.12 the
                    // inner edge is 55.44, so d = 55 keeps 0.06 of its alpha and d = 56 keeps all
                    // of it.
                    if (ring > 0f) a *= Mathf.Clamp01(d - (radius - radius * ring) + 0.5f);
                    px[y * size + x] = new Color(1f, 1f, 1f, a);
                }
            }
            t.SetPixels(px);
            t.Apply();
            return t;
        }
    }
}
