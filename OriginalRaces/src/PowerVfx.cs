/*
 * Shows the visual effect of a power cast at a world position on every nearby client. Play sends
 * the position, kind and radius through a routed RPC, or draws directly when no RPC instance
 * exists; the handler registered by RegisterRpc filters by distance and range, then calls Draw.
 * Draw spawns the vanilla prefabs from Layers that Validate accepted for the current ZNetScene,
 * then adds per-kind procedural particle bursts and fading rings. Some kinds also use stripped
 * local copies of vanilla prefabs. The procedural parts share one lazily built material, and rings
 * need Plugin.I to host their fade coroutine.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace OriginalRaces
{
    /// <summary>
    /// Power effects, layered: thematic vanilla particle effects as the base,
    /// a colour-matched procedural burst on top, and a soft expanding ring for
    /// area powers. Everything procedural is built from engine assets at
    /// runtime.
    ///
    /// Vanilla prefabs are looked up from ZNetScene, and anything with
    /// colliders or gameplay components is skipped or stripped.
    /// </summary>
    internal static class PowerVfx
    {
        /// <summary>
        /// The routed RPC name. Play and the RegisterRpc handler must agree on it and on the
        /// (Vector3, int, float) argument order.
        /// </summary>
        private const string Rpc = "RotR_PowerFx";

        /// <summary>
        /// Shared by every Burst and Ring and built once by Mat; dot is the soft round particle
        /// texture it uses.
        /// </summary>
        private static Material material;
        private static Texture2D dot;

        // Layered cast VFX per power: vanilla prefab names, validated against
        // the running ZNetScene at most once per scene load.
        private static readonly Dictionary<PowerVfx.Kind, string[]> Layers =
            new Dictionary<PowerVfx.Kind, string[]>
        {
            { PowerVfx.Kind.GlacierSkin, new[] { "vfx_Frost", "fx_iceshard_hit" } },
            { PowerVfx.Kind.DeepDelve,   new[] { "vfx_RockHit" } },
            { PowerVfx.Kind.CinderBurst, new[] { "vfx_FireballHit", "fx_fireball_staff_explosion" } },
            { PowerVfx.Kind.RuneSight,   new[] { "vfx_Potion_eitr_minor" } },
            { PowerVfx.Kind.Rage,        new[] { "fx_DragonRoar" } },
            { PowerVfx.Kind.Reborn,      new[] { "vfx_Potion_eitr_minor" } },
        };
        /// <summary>
        /// The ZNetScene instance that valid was last built for. A new instance after a scene load
        /// makes Validate rebuild the map.
        /// </summary>
        private static ZNetScene checkedFor;
        /// <summary>
        /// Prefabs named in Layers that exist in the current scene and passed the safety scan,
        /// keyed by prefab name.
        /// </summary>
        private static readonly Dictionary<string, GameObject> valid =
            new Dictionary<string, GameObject>();

        // Component type names that mark a prefab as unsafe to spawn as a
        // plain effect.
        private static readonly string[] Unsafe =
        {
            "ZNetView", "Aoe", "Projectile", "SpawnAbility", "Fireplace",
            "CinderSpawner", "Cinder", "Character", "Humanoid", "ItemDrop",
            "Piece", "Destructible", "WearNTear",
        };

        // Local, non-networked clones for one-shot casts.
        private static readonly Dictionary<string, GameObject> copies =
            new Dictionary<string, GameObject>();
        /// <summary>
        /// The inactive, persistent parent of the templates in copies. Because it is inactive, the
        /// template components stay asleep while they sit under it.
        /// </summary>
        private static GameObject copyHolder;

        /// <summary>
        /// Dereferences ZRoutedRpc.instance directly, so it must run after that instance exists.
        /// </summary>
        internal static void RegisterRpc()
        {
            ZRoutedRpc.instance.Register<Vector3, int, float>(Rpc,
                (long sender, Vector3 at, int kind, float radius) =>
                {
                    try
                    {
                        // The 60 m limit is tested on squared distance against 3600, which avoids
                        // a square root; a cast 70 m away (4900) is ignored.
                        Player lp = Player.m_localPlayer;
                        // Only decorate nearby clients.
                        if (lp == null || (lp.transform.position - at).sqrMagnitude > 60f * 60f)
                        {
                            return;
                        }
                        // Rejects values from other peers that fall outside what Play can send.
                        // Kind must be 0 to 9, matching the enum, and the negated radius test also
                        // rejects NaN, since NaN > 0 is false. A radius of 75 from a peer is
                        // dropped here, although a local Play call would have clamped it to 60.
                        if (kind < 0 || kind > 9 || !(radius > 0f) || radius > 60f)
                        {
                            return;                         // malformed
                        }
                        Draw(at, (Kind)kind, radius);
                    }
                    catch (System.Exception e)
                    {
                        // A failure in one effect is logged and swallowed, so it cannot escape the
                        // RPC handler.
                        Plugin.Log.LogWarning("Power effect: " + e.Message);
                    }
                });
        }

        /// <summary>
        /// Reads the player's position directly, so p must not be null.
        /// </summary>
        internal static void Play(Player p, PowerVfx.Kind kind, float radius)
        {
            Play(p.transform.position, kind, radius);
        }

        internal static void Play(Vector3 at, PowerVfx.Kind kind, float radius)
        {
            // Clamps before sending so the value passes the receiving handler's 0 to 60 check; for
            // example, 0.2 becomes 0.5 and 80 becomes 60.
            radius = Mathf.Clamp(radius, 0.5f, 60f);
            if (ZRoutedRpc.instance != null)
            {
                // Target 0 addresses every peer, and each peer's handler then decides by distance
                // whether to draw.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc,
                    at, (int)kind, radius);
            }
            else
            {
                // Without routed RPCs, the effect is drawn on this client only.
                Draw(at, kind, radius);
            }
        }

        /// <summary>
        /// Draw calls this on every cast, so the early return at the top is what limits the work to
        /// once per ZNetScene instance.
        /// </summary>
        private static void Validate()
        {
            if (ZNetScene.instance == null || checkedFor == ZNetScene.instance)
            {
                return;
            }
            checkedFor = ZNetScene.instance;
            valid.Clear();
            HashSet<string> wanted = new HashSet<string>();
            foreach (string[] names in Layers.Values)
            {
                foreach (string n in names)
                {
                    // A name shared by several kinds, such as vfx_Potion_eitr_minor, is checked
                    // only once.
                    if (!wanted.Add(n))
                    {
                        continue;
                    }
                    GameObject g = ZNetScene.instance.GetPrefab(n);
                    if (g == null)
                    {
                        Plugin.Log.LogInfo("Power effect '" + n +
                            "' is not in this game version; using the built-in effect only.");
                        continue;
                    }
                    string reason = null;
                    // Scans every child, inactive ones included. Any collider, or any component
                    // whose simple type name appears in Unsafe, disqualifies the whole prefab.
                    // Because matching is by name, a type from another namespace with the same
                    // name is also rejected.
                    foreach (Component c in g.GetComponentsInChildren<Component>(true))
                    {
                        if (c == null)
                        {
                            continue;
                        }
                        if (c is Collider)
                        {
                            reason = "Collider";
                            break;
                        }
                        string tn = c.GetType().Name;
                        if (System.Array.IndexOf(Unsafe, tn) >= 0)
                        {
                            reason = tn;
                            break;
                        }
                    }
                    if (reason != null)
                    {
                        Plugin.Log.LogInfo("Power effect '" + n + "' skipped (has " + reason + ").");
                        continue;
                    }
                    valid[n] = g;
                }
            }
        }

        // One-shot vanilla effect: a LOCAL clone of the prefab, stripped of
        // networking and gameplay components, playing its particles and then
        // deleting itself.
        internal static void PlayLocalCopy(string name, Vector3 at, float life = 6f)
        {
            GameObject src;
            // The first request for a name builds and caches a template. The cached value is null
            // when the prefab is absent or the build threw, so each name is attempted only once.
            if (!copies.TryGetValue(name, out src))
            {
                src = null;
                try
                {
                    GameObject prefab = ZNetScene.instance != null
                        ? ZNetScene.instance.GetPrefab(name) : null;
                    if (prefab != null)
                    {
                        if (copyHolder == null)
                        {
                            copyHolder = new GameObject("RotR_FxCopies");
                            copyHolder.SetActive(false);
                            Object.DontDestroyOnLoad(copyHolder);
                        }
                        // The clone is parented under the inactive holder, so it stays inactive
                        // and its components' Awake does not run before stripping. This is what
                        // lets prefabs that Validate rejects, such as ones with ZNetView or Aoe,
                        // still be shown here.
                        src = Object.Instantiate(prefab, copyHolder.transform, false);
                        src.name = name + "_RotRCopy";
                        System.Type[] strip =
                        {
                            typeof(ZSyncAnimation), typeof(ZSyncTransform),
                            typeof(TimedDestruction), typeof(Aoe),
                            typeof(Projectile), typeof(ZNetView),
                        };
                        foreach (System.Type t in strip)
                        {
                            foreach (Component c in src.GetComponentsInChildren(t, true))
                            {
                                // DestroyImmediate is used rather than Destroy because the
                                // template can be cloned later in this same call. Deferred
                                // destruction would leave these components on that clone.
                                Object.DestroyImmediate(c);
                            }
                        }
                    }
                    Plugin.Log.LogInfo("Power look '" + name + "': " +
                        (src != null ? "local copy ready" : "not in this game version"));
                }
                catch (System.Exception ex)
                {
                    Plugin.Log.LogWarning("Power look '" + name + "': " + ex.Message);
                    src = null;
                }
                copies[name] = src;
            }
            if (src == null)
            {
                return;
            }
            // Clones the stripped template at the cast point without a parent, so the clone is
            // detached from the inactive holder. SetActive makes its particles play, and it is
            // destroyed after life seconds.
            GameObject go = Object.Instantiate(src, at, Quaternion.identity);
            go.SetActive(true);
            Object.Destroy(go, life);
        }

        /// <summary>
        /// Vanilla layers are drawn first, then the kind's procedural effects. Layer clones are
        /// raised 1 m and destroyed after 8 s, and kinds with no Layers entry go straight to the
        /// switch.
        /// </summary>
        private static void Draw(Vector3 at, Kind kind, float radius)
        {
            Validate();
            string[] names;
            if (Layers.TryGetValue(kind, out names))
            {
                foreach (string n in names)
                {
                    GameObject g;
                    if (valid.TryGetValue(n, out g))
                    {
                        Object.Destroy(Object.Instantiate(g, at + Vector3.up,
                            Quaternion.identity), 8f);
                    }
                }
            }
            switch (kind)
            {
                case PowerVfx.Kind.GlacierSkin:
                    // Burst takes, in order: emitter radius, particle count, two start colours
                    // picked between at random, size range, speed range, lifetime range in
                    // seconds, gravity modifier and emitter shape. Here 90 frosty particles leave
                    // a 1.2 m sphere at 2 to 5 m/s and live 0.6 to 1.2 s.
                    Burst(at, 1.2f, 90, new Color(0.6f, 0.9f, 1f), new Color(0.9f, 0.97f, 1f),
                        0.08f, 0.22f, 2f, 5f, 0.6f, 1.2f, 0.4f,
                        ParticleSystemShapeType.Sphere);
                    // Ring takes radius, colour, fade time in seconds and line width. This ring is
                    // a fixed 2.2 m, whatever radius was passed in.
                    Ring(at, 2.2f, new Color(0.55f, 0.85f, 1f), 0.6f, 0.08f);
                    break;
                case PowerVfx.Kind.DeepDelve:
                    Burst(at, 1f, 80, new Color(0.55f, 0.47f, 0.38f),
                        new Color(0.35f, 0.3f, 0.25f), 0.1f, 0.3f, 2f, 5f, 0.8f, 1.5f, 1f,
                        ParticleSystemShapeType.Hemisphere);
                    break;
                case PowerVfx.Kind.CinderBurst:
                    // Vanilla blast copies plus the procedural flame burst.
                    PlayLocalCopy("fx_fireball_staff_explosion",
                        at + Vector3.up * 0.5f, 6f);
                    PlayLocalCopy("vfx_FireballHit", at + Vector3.up * 0.5f, 6f);
                    Ring(at, radius, new Color(1f, 0.45f, 0.12f), 0.7f, 0.16f);
                    // Negative gravity makes these particles drift upward. This Circle burst is
                    // sized to the power's radius, so it marks the affected area.
                    Burst(at, radius, 140, new Color(1f, 0.55f, 0.15f),
                        new Color(1f, 0.85f, 0.35f), 0.25f, 0.5f, 3f, 7f, 0.6f, 1.2f, -0.2f,
                        ParticleSystemShapeType.Circle);
                    Burst(at, 1.2f, 70, new Color(1f, 0.3f, 0.05f),
                        new Color(1f, 0.7f, 0.2f), 0.15f, 0.3f, 4f, 9f, 0.8f, 1.6f, 0.3f,
                        ParticleSystemShapeType.Hemisphere);
                    break;
                case PowerVfx.Kind.Inferno:
                    Burst(at, radius, 90, new Color(1f, 0.4f, 0.08f),
                        new Color(1f, 0.75f, 0.25f), 0.2f, 0.45f, 0.5f, 2f, 0.8f, 1.6f, -0.4f,
                        ParticleSystemShapeType.Circle);
                    break;
                case PowerVfx.Kind.Bogveil:
                    // Start colours with alpha below 1, large sizes, low speeds and long lifetimes
                    // make a slow, translucent cloud.
                    Burst(at, 2.5f, 120, new Color(0.25f, 0.4f, 0.22f, 0.7f),
                        new Color(0.12f, 0.2f, 0.12f, 0.6f), 0.9f, 1.8f, 0.3f, 1.2f, 2f, 3.5f, -0.05f,
                        ParticleSystemShapeType.Sphere);
                    break;
                case PowerVfx.Kind.RuneSight:
                    Ring(at, 3f, new Color(0.7f, 0.5f, 1f), 1f, 0.1f);
                    Burst(at, 3f, 70, new Color(0.65f, 0.45f, 1f), new Color(0.85f, 0.75f, 1f),
                        0.08f, 0.18f, 0.5f, 2f, 1f, 2f, -0.3f,
                        ParticleSystemShapeType.Circle);
                    break;
                case PowerVfx.Kind.Beastcall:
                    Ring(at, radius, new Color(0.5f, 0.85f, 0.35f), 0.9f, 0.12f);
                    Burst(at, 1.5f, 70, new Color(0.45f, 0.75f, 0.25f),
                        new Color(0.7f, 0.9f, 0.4f), 0.1f, 0.25f, 1.5f, 4f, 1f, 2f, 0.2f,
                        ParticleSystemShapeType.Hemisphere);
                    break;
                // Passes the Greydwarf_Shaman name and CreatureFx.ShamanHeal to CreatureFx before
                // drawing the ring and burst.
                case PowerVfx.Kind.Hearthsong:
                    // The shaman's creature effect, then ring and burst.
                    CreatureFx.Play("Hearthsong", "Greydwarf_Shaman",
                        CreatureFx.ShamanHeal, at);
                    Ring(at, radius, new Color(1f, 0.8f, 0.35f), 0.9f, 0.12f);
                    Burst(at, 2f, 80, new Color(1f, 0.82f, 0.4f), new Color(1f, 0.95f, 0.7f),
                        0.08f, 0.2f, 0.6f, 2f, 1.2f, 2.2f, -0.3f,
                        ParticleSystemShapeType.Circle);
                    break;
                case PowerVfx.Kind.Rage:
                    Burst(at, 1f, 90, new Color(0.9f, 0.12f, 0.08f), new Color(1f, 0.4f, 0.1f),
                        0.12f, 0.3f, 3f, 7f, 0.5f, 1f, 0.2f,
                        ParticleSystemShapeType.Hemisphere);
                    break;
                case PowerVfx.Kind.Reborn:
                    Burst(at, 1f, 80, new Color(0.7f, 0.55f, 1f), new Color(1f, 0.9f, 0.7f),
                        0.08f, 0.2f, 1f, 3f, 1f, 2f, -0.4f,
                        ParticleSystemShapeType.Sphere);
                    break;
            }
        }



        // ---------------------------------------------------------------
        // procedural effects
        // ---------------------------------------------------------------

        private static Material Mat()
        {
            // While this returns null because the shader is not found, Burst and Ring do nothing.
            // The lookup is retried on each call until it succeeds.
            if (material != null)
            {
                return material;
            }
            // Particles use Sprites/Default with a soft dot texture.
            Shader s = Shader.Find("Sprites/Default");
            if (s == null)
            {
                return null;
            }
            if (dot == null)
            {
                // Builds a 32x32 white texture whose alpha falls off from the centre. d is the
                // distance from the centre (c = 15.5) divided by 16, and alpha is (1 - d)^1.6,
                // clamped at 0. Pixel (15,15) gets about 0.93, and corner (0,0), at d of about
                // 1.37, gets 0.
                const int D = 32;
                dot = new Texture2D(D, D, TextureFormat.RGBA32, false);
                // HideAndDontSave keeps the texture out of the scene and out of unused-asset
                // unloading, so it persists for the session.
                dot.hideFlags = HideFlags.HideAndDontSave;
                dot.wrapMode = TextureWrapMode.Clamp;
                float c = (D - 1) / 2f;
                for (int y = 0; y < D; y++)
                {
                    for (int x = 0; x < D; x++)
                    {
                        float d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c)) / (D / 2f);
                        float a = Mathf.Pow(Mathf.Clamp01(1f - d), 1.6f);
                        dot.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                    }
                }
                dot.Apply();
            }
            material = new Material(s) { mainTexture = dot };
            material.hideFlags = HideFlags.HideAndDontSave;
            return material;
        }

        /// <summary>
        /// Builds a one-shot particle system that emits count particles in a single burst at time
        /// 0. It deletes itself one second after the longest particle lifetime.
        /// </summary>
        private static void Burst(Vector3 at, float shapeRadius, int count, Color a, Color b,
            float sizeMin, float sizeMax, float speedMin, float speedMax,
            float lifeMin, float lifeMax, float gravity, ParticleSystemShapeType shape)
        {
            Material m = Mat();
            if (m == null)
            {
                return;
            }
            GameObject go = new GameObject("RotR PowerFx");
            go.transform.position = at + Vector3.up * 0.3f;
            // Circle emitters lie in the object's local XY plane, and the -90 degree X rotation
            // lays the circle flat on the ground.
            if (shape == ParticleSystemShapeType.Circle)
            {
                go.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);
            }
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // A newly added system may already be playing, and main.duration cannot be changed
            // while it plays, so it is stopped and cleared first.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = ps.main;
            main.duration = 0.5f;
            main.loop = false;
            main.playOnAwake = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(lifeMin, lifeMax);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speedMin, speedMax);
            main.startSize = new ParticleSystem.MinMaxCurve(sizeMin, sizeMax);
            main.startColor = new ParticleSystem.MinMaxGradient(a, b);
            main.gravityModifier = gravity;
            // World simulation keeps emitted particles where they spawned rather than tied to the
            // object.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Leaves ten spare slots above the burst count so no particle of the burst is dropped.
            main.maxParticles = count + 10;
            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = 0f;
            // With the rate at zero, this single burst is the only emission.
            em.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)count) });
            ParticleSystem.ShapeModule sh = ps.shape;
            sh.enabled = true;
            sh.shapeType = shape;
            sh.radius = shapeRadius;
            if (shape == ParticleSystemShapeType.Circle)
            {
                // Emits from the outer 15% of the circle, so area bursts trace the edge rather
                // than fill the disc.
                sh.radiusThickness = 0.15f;
            }
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            // The colour keys stay white, so the start colours show through. Alpha rises from 0 to
            // 1 over the first 10% of each particle's life and falls back to 0 by the end.
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                      new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.1f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = m;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            ps.Play();
            Object.Destroy(go, lifeMax + 1f);
        }

        /// <summary>
        /// Draws a closed 48-point circle with a LineRenderer and hands it to FadeRing. Nothing is
        /// drawn if there is no material or no Plugin.I to host the coroutine.
        /// </summary>
        private static void Ring(Vector3 at, float radius, Color color, float duration, float width)
        {
            Material m = Mat();
            if (m == null || Plugin.I == null)
            {
                return;
            }
            GameObject go = new GameObject("RotR PowerRing");
            go.transform.position = at + Vector3.up * 0.2f;
            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.sharedMaterial = m;
            // Local-space points let FadeRing grow the ring just by scaling the transform.
            lr.useWorldSpace = false;
            lr.loop = true;
            lr.widthMultiplier = width;
            lr.startColor = lr.endColor = color;
            const int seg = 48;
            Vector3[] pts = new Vector3[seg];
            for (int i = 0; i < seg; i++)
            {
                float ang = 2f * Mathf.PI * i / seg;
                pts[i] = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * radius;
            }
            lr.positionCount = seg;
            lr.SetPositions(pts);
            Plugin.I.StartCoroutine(FadeRing(lr, color, duration));
        }

        /// <summary>
        /// Each frame sets scale from 0.6 to 1 and alpha from 1 to 0, along u = elapsed / duration.
        /// With duration 0.6 at 0.3 s, u is 0.5, scale is 0.8 and alpha is 0.5. It stops early if
        /// the renderer was destroyed and otherwise removes the object when time runs out.
        /// </summary>
        private static IEnumerator FadeRing(LineRenderer lr, Color color, float duration)
        {
            float elapsed = 0f;
            while (elapsed < duration && lr != null)
            {
                float u = elapsed / duration;
                // Expands slightly and dissolves.
                lr.transform.localScale = Vector3.one * Mathf.Lerp(0.6f, 1f, u);
                color.a = 1f - u;
                lr.startColor = lr.endColor = color;
                yield return null;
                elapsed += Time.deltaTime;
            }
            if (lr != null)
            {
                Object.Destroy(lr.gameObject);
            }
        }

        /// <summary>
        /// Values travel as int through the RPC, and the handler accepts only 0 to 9, so this
        /// numbering must stay in step with that check.
        /// </summary>
        internal enum Kind : int
        {
            GlacierSkin = 0, Bogveil = 1, DeepDelve = 2, CinderBurst = 3,
            Beastcall = 4, RuneSight = 5, Hearthsong = 6, Rage = 7, Reborn = 8,
            Inferno = 9,
        }
    }
}
