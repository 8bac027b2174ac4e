/*
 * Makes recolored copies of effect prefabs. Tinted copies each EffectData and points it at a
 * tinted prefab copy from TintCopy. TintCopy instantiates the prefab under one inactive holder
 * that survives scene loads, so the copies stay dormant as templates. It then recolors particle
 * colors, material colors and lights. The color helpers rescale the chosen color by each source
 * color's brightest channel and keep the source alpha.
 */
namespace OriginalRaces
{
    using System.Linq;
    using System.Reflection;
    using HarmonyLib;
    using UnityEngine;

    internal static class AuraFx
    {
        /// <summary>
        /// MemberwiseClone is protected, so it is invoked by reflection to get a shallow copy of
        /// each entry and leave the source list unchanged.
        /// </summary>
        private static readonly MethodInfo Clone = AccessTools.Method(typeof(object), "MemberwiseClone");

        // Copy of an effect list whose spawned prefabs are recolored copies; null entries
        // pass through and networked prefabs (ZNetView) are kept as they are
        internal static EffectList Tinted(EffectList src, Color c, string tag)
        {
            if (src?.m_effectPrefabs == null) return null;
            // The result array has one entry per source entry, in the same order.
            return new EffectList { m_effectPrefabs = src.m_effectPrefabs.Select(e =>
            {
                if (e == null) return null;
                EffectList.EffectData d = (EffectList.EffectData)Clone.Invoke(e, null);
                if (e.m_prefab != null && e.m_prefab.GetComponent<ZNetView>() == null)
                    d.m_prefab = TintCopy(e.m_prefab, c, tag);
                return d;
            }).ToArray() };
        }

        internal static GameObject TintCopy(GameObject prefab, System.Nullable<Color> tint, string tag)
        {
            // The holder is created on the first call and reused for every later copy.
            if (holder == null)
            {
                holder = new GameObject("RotR_AuraFx");
                // As an inactive parent, it keeps every instantiated copy from running in the
                // scene.
                holder.SetActive(false);
                Object.DontDestroyOnLoad(holder);
            }
            GameObject go = Object.Instantiate(prefab, holder.transform, false);
            go.name = prefab.name + "_" + tag;
            // A null tint returns a plain renamed copy.
            if (tint == null) return go;
            Color t = tint.Value;

            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = ps.main;
                main.startColor = Tint(main.startColor, t);
                ParticleSystem.ColorOverLifetimeModule lt = ps.colorOverLifetime;
                if (lt.enabled) lt.color = Tint(lt.color, t);
            }
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null) continue;
                    // Each slot gets its own new Material, so the source's shared materials stay
                    // unchanged.
                    Material m = new Material(mats[i]);
                    foreach (string p in new string[] { "_Color", "_TintColor", "_EmissionColor" })
                        if (m.HasProperty(p)) m.SetColor(p, TintColor(m.GetColor(p), t));
                    mats[i] = m;
                }
                r.sharedMaterials = mats;
            }
            // Lights take the tint as is, with no brightness scaling.
            foreach (Light l in go.GetComponentsInChildren<Light>(true)) l.color = t;

            return go;
        }

        // keep the source's brightness and alpha, take the chosen color
        private static Color TintColor(Color o, Color c)
        {
            // Brightness is the largest channel: o=(0.2,0.6,0.4,0.5) with c=(1,0,0) gives
            // (0.6,0,0,0.5).
            float intensity = Mathf.Max(o.r, Mathf.Max(o.g, o.b));
            return new Color(c.r * intensity, c.g * intensity, c.b * intensity, o.a);
        }

        private static Gradient TintGradient(Gradient g, Color c)
        {
            if (g == null) return null;
            // Color keys are tinted at their original times, and alpha keys are copied unchanged.
            Gradient t = new Gradient { mode = g.mode };
            t.SetKeys(g.colorKeys.Select(k => new GradientColorKey(TintColor(k.color, c), k.time)).ToArray(),
                      g.alphaKeys);
            return t;
        }

        private static ParticleSystem.MinMaxGradient Tint(ParticleSystem.MinMaxGradient g, Color c)
        {
            switch (g.mode)
            {
                case ParticleSystemGradientMode.Color:
                    return new ParticleSystem.MinMaxGradient(TintColor(g.color, c));
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(TintColor(g.colorMin, c), TintColor(g.colorMax, c));
                case ParticleSystemGradientMode.Gradient:
                    return new ParticleSystem.MinMaxGradient(TintGradient(g.gradient, c));
                case ParticleSystemGradientMode.TwoGradients:
                    return new ParticleSystem.MinMaxGradient(TintGradient(g.gradientMin, c), TintGradient(g.gradientMax, c));
                default:
                    // Any other mode becomes a single solid tint color.
                    return new ParticleSystem.MinMaxGradient(c);
            }
        }
        /// <summary>
        /// The shared parent of all copies, created lazily by TintCopy.
        /// </summary>
        private static GameObject holder;
    }
}
