using System;
using System.Collections.Generic;
using UnityEngine;

namespace OriginalRaces
{
    // Visible sign of the race powers on the hands: Berserkir frenzy and rage
    // and the other powers' glows are shown as effects at each hand. The owner
    // shares the current state through one ZDO int; every client instantiates
    // matching effects.
    // State codes: kind*16 + intensity 1..10 (0 = off).
    internal static class HandGlow
    {
        internal enum Kind
        {
            None,
            Frenzy,
            Rage,
            Cinder,
            Glacier,
            Rune,
            Beast,
            Bogveil,
            Delve,
            Hearth,
        }

        private const float OwnerEvery = 0.2f;
        private const float ViewEvery = 0.25f;

        /// <summary>
        /// A stable hash, so every client looks up the same key.
        /// </summary>
        private static readonly int Key = "RotR_HandGlow".GetStableHashCode();
        private static int lastWritten = -1;
        private static float ownerTimer;
        private static float viewTimer;
        private static readonly Dictionary<Player, Shown> shown = new Dictionary<Player, Shown>();
        private static readonly List<Player> gone = new List<Player>();
        // the effects built per kind, from the Thunderblood and Frostfire fist
        // prefabs and the Wraith's smoke
        private static readonly Dictionary<Kind, GameObject[]> templates = new Dictionary<Kind, GameObject[]>();
        private static GameObject blood, flame, smoke;
        private static bool searched;

        internal static void OwnerTick(Player p, float dt)
        {
            // Runs at most once per OwnerEvery seconds of accumulated dt.
            if ((ownerTimer -= dt) > 0f) return;
            ownerTimer = OwnerEvery;
            ZNetView nv = p.GetComponent<ZNetView>();
            ZDO zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            // only our own characters are ours to report
            if (zdo == null || !nv.IsOwner()) return;
            Kind kind = Kind.None;
            int level = 10;
            if (!p.IsDead())
            {
                if (Berserkir.InRage) kind = Kind.Rage;
                else if (Berserkir.FrenzyStacks > 0)
                {
                    kind = Kind.Frenzy;
                    // Frenzy rises from 3 with the share of max stacks: 2 of 5 stacks gives 3 +
                    // round(2.8) = 6. Max(1, ...) keeps a zero max from dividing by zero.
                    level = Mathf.Clamp(3 + Mathf.RoundToInt(7f * Berserkir.FrenzyStacks
                        / Mathf.Max(1, Berserkir.FrenzyMaxStacks)), 3, 10);
                }
                else kind = Effects.PowerGlow(p.GetSEMan());
            }
            // For example, Rage at level 10 gives 2*16+10 = 42. The level never exceeds 10, so it
            // stays below 16 and value/16 recovers the kind.
            int v = kind == Kind.None ? 0 : (int)kind * 16 + level;
            // an unchanged state that the ZDO still holds is not written again
            if (v == lastWritten && zdo.GetInt(Key, 0) == v) return;
            zdo.Set(Key, v);
            lastWritten = v;
        }

        internal static void ViewTick(float dt)
        {
            if ((viewTimer -= dt) > 0f) return;
            viewTimer = ViewEvery;

            // Counts as on while the config entry is not bound.
            bool on = Plugin.HandGlowOn == null || Plugin.HandGlowOn.Value;
            // Destroyed players compare equal to null. They are gathered first and removed after
            // the loop, since the dictionary cannot change while it is being enumerated.
            gone.Clear();
            foreach (KeyValuePair<Player, Shown> kv in shown)
                if (kv.Key == null) gone.Add(kv.Key);
            foreach (Player p in gone) shown.Remove(p);

            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null) continue;
                ZNetView nv = p.GetComponent<ZNetView>();
                ZDO zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                // with the glow turned off every player reads as 0; players never
                // shown get no entry until they glow
                int v = on && zdo != null ? zdo.GetInt(Key, 0) : 0;
                if (!shown.TryGetValue(p, out Shown s))
                {
                    if (v == 0) continue;
                    shown[p] = s = new Shown();
                }
                if (s.Value == v) continue;
                Apply(p, s, v);
            }
        }

        // a change in strength alone re-dials the shown effects; another kind
        // fades the old effects and builds new ones at each hand
        private static void Apply(Player p, Shown s, int value)
        {
            Kind was = (Kind)(s.Value / 16), now = (Kind)(value / 16);
            // The low part maps to 0.1..1.0; for example, 42 gives 10 and so 1.0.
            float level = Mathf.Clamp(value % 16, 1, 10) / 10f;
            s.Value = value;
            // An empty Hands list forces a rebuild even when the kind is unchanged.
            if (now == was && s.Hands.Count > 0)
            {
                foreach (Glow h in s.Hands) Strength(h, now, level);
                return;
            }
            foreach (Glow h in s.Hands) FadeOut(h);
            s.Hands.Clear();
            if (now == Kind.None) return;

            VisEquipment ve = p.GetComponent<VisEquipment>();
            if (ve == null) return;
            // One copy is made per template per hand, so Rage with two templates shows four glows.
            foreach (Transform hand in new[] { ve.m_leftHand, ve.m_rightHand })
            {
                if (hand == null) continue;
                foreach (GameObject tpl in Templates(now))
                {
                    GameObject go = UnityEngine.Object.Instantiate(tpl, hand);
                    go.name = "RotR_HandGlow_" + now.ToString();
                    go.transform.localPosition = Vector3.zero;
                    go.transform.localRotation = Quaternion.identity;
                    go.SetActive(true);
                    Glow h = new Glow
                    {
                        Go = go,
                        Ps = go.GetComponentsInChildren<ParticleSystem>(true),
                        Lights = go.GetComponentsInChildren<Light>(true)
                    };
                    // The source rates and intensities are kept, so Strength always scales from
                    // them and repeated calls do not compound.
                    h.Rates = new float[h.Ps.Length];
                    for (int i = 0; i < h.Ps.Length; i++) h.Rates[i] = h.Ps[i].emission.rateOverTimeMultiplier;
                    h.Intensity = new float[h.Lights.Length];
                    for (int i = 0; i < h.Lights.Length; i++) h.Intensity[i] = h.Lights[i].intensity;
                    Strength(h, now, level);
                    foreach (ParticleSystem q in h.Ps) q.Play(false);
                    s.Hands.Add(h);
                }
            }
            // When nothing could be built, resetting to 0 lets the next view tick try again.
            if (s.Hands.Count == 0) s.Value = 0;
        }

        private sealed class Shown
        {
            public int Value;
            public readonly List<Glow> Hands = new List<Glow>();
        }

        private sealed class Glow
        {
            public GameObject Go;
            public ParticleSystem[] Ps;
            public float[] Rates;
            public Light[] Lights;
            public float[] Intensity;
        }

        // Bogveil smoke runs at a fixed rate without light, Beast is kept dim;
        // the other kinds scale with the level
        private static void Strength(Glow h, Kind kind, float level)
        {
            if (h.Go == null) return;
            // For example, level 0.6 gives rate 0.6 and light 0.36, while Beast at level 1.0 gives
            // rate 0.35 and light 0.15.
            float rate = kind == Kind.Bogveil ? 0.5f : kind == Kind.Beast ? 0.35f * level : level;
            float light = kind == Kind.Bogveil ? 0f : kind == Kind.Beast ? 0.15f : level * 0.6f;
            for (int i = 0; i < h.Ps.Length; i++)
                if (h.Ps[i] != null)
                {
                    ParticleSystem.EmissionModule em = h.Ps[i].emission;
                    em.rateOverTimeMultiplier = h.Rates[i] * rate;
                }
            for (int i = 0; i < h.Lights.Length; i++)
                if (h.Lights[i] != null)
                {
                    h.Lights[i].intensity = h.Intensity[i] * light;
                    // A zero factor switches the light off rather than leaving it on at zero
                    // intensity.
                    h.Lights[i].enabled = light > 0f;
                }
        }

        private static void FadeOut(Glow h)
        {
            if (h.Go == null) return;
            foreach (Light l in h.Lights) if (l != null) l.enabled = false;
            foreach (ParticleSystem ps in h.Ps)
                if (ps != null) ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            UnityEngine.Object.Destroy(h.Go, 1.5f);
        }

        // the tint of each kind's hand effect, fitted onto its source effect once
        // the ObjectDB is up and the sources were found
        private static GameObject[] Templates(Kind kind)
        {
            if (templates.TryGetValue(kind, out GameObject[] t)) return t;
            Find();
            List<GameObject> list = new List<GameObject>();
            switch (kind)
            {
                case Kind.Frenzy: Add(list, blood, null, "frenzy"); break;
                // berserk burns red, with a furnace flame at the hands
                case Kind.Rage: Add(list, blood, null, "rage"); Add(list, flame, new Color(1f, 0.12f, 0.05f), "rage"); break;
                case Kind.Cinder: Add(list, flame, new Color(1f, 0.45f, 0.1f), "cinder"); break;
                case Kind.Glacier: Add(list, flame, null, "glacier"); break;
                case Kind.Rune: Add(list, flame, new Color(1f, 0.4f, 0.85f), "rune"); break;
                case Kind.Beast: Add(list, flame, new Color(0.3f, 0.6f, 0.22f), "beast"); break;
                // black smoke from a Wraith when it loaded, else a dark flame
                case Kind.Bogveil:
                    if (smoke != null) Add(list, smoke, null, "bogveil");
                    else Add(list, flame, new Color(0.1f, 0.12f, 0.1f), "bogveil");
                    break;
                // a torch-coloured flame
                case Kind.Delve: Add(list, flame, new Color(1f, 0.7f, 0.25f), "delve"); break;
                // a warm hearth flame
                case Kind.Hearth: Add(list, flame, new Color(1f, 0.82f, 0.5f), "hearth"); break;
            }
            GameObject[] arr = list.ToArray();
            // until the sources were searched, look again on the next call
            // instead of caching what happened to be there
            if (searched) templates[kind] = arr;
            return arr;
        }

        // tint (when wanted), turn mesh-shaped emitters into a box and strip
        // colliders so the copy does not collide with the world
        private static void Add(List<GameObject> list, GameObject src, Color? tint, string tag)
        {
            if (src == null) return;
            GameObject go = AuraFx.TintCopy(src, tint, "hand_" + tag);
            if (go == null) return;
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.ShapeModule sh = ps.shape;
                // The copy sits on a hand rather than on the item whose mesh the shape used, so a
                // box emits around the hand instead.
                if (sh.shapeType == ParticleSystemShapeType.SkinnedMeshRenderer
                    || sh.shapeType == ParticleSystemShapeType.MeshRenderer
                    || sh.shapeType == ParticleSystemShapeType.Mesh)
                    sh.shapeType = ParticleSystemShapeType.Box;
            }
            foreach (Collider col in go.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(col);
            list.Add(go);
        }

        private static void Find()
        {
            // searched stays false while ObjectDB is missing, so Templates keeps retrying and
            // caches nothing.
            if (searched || ObjectDB.instance == null) return;
            blood = Part("FistGold_BloodLightning", "attach/VFX (2)");
            flame = Part("FistGold_FrostFire", "attach/Burny vfx");
            smoke = WraithSmoke();
            searched = true;
            Plugin.Log.LogInfo("Hand glow: Thunderblood look " + (blood != null ? "found" : "missing")
                + ", Frostfire flames " + (flame != null ? "found" : "missing") + ", Wraith smoke "
                + (smoke != null ? "found" : "missing") + ".");
        }

        // the smoke on a Wraith, trimmed down to a small pall for the Bogveil hands
        private static GameObject WraithSmoke()
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Wraith") : null;
            Transform src = prefab != null ? prefab.transform.Find("Visual/evil_smoke _world") : null;
            if (src == null) return null;
            GameObject go = AuraFx.TintCopy(src.gameObject, null, "hand_smoke_src");
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.ShapeModule sh = ps.shape;
                sh.radius = 0.099f;
                sh.scale = Vector3.one;
                ParticleSystem.MainModule main = ps.main;
                main.startSizeMultiplier *= 0.242f;
                ParticleSystem.EmissionModule em = ps.emission;
                em.rateOverTimeMultiplier *= 0.6f;
            }
            return go;
        }

        private static GameObject Part(string item, string path)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
            Transform t = prefab != null ? prefab.transform.Find(path) : null;
            return t != null ? t.gameObject : null;
        }
    }
}
