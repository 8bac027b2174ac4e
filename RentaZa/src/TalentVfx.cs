/*
 * Draws short-lived ground rings for talent effects at a world position and shares them with
 * nearby players through a routed RPC. Play broadcasts the position, effect index and radius when
 * the routed RPC system exists, and otherwise draws locally. The handler set up by RegisterRpc
 * checks those values before calling Draw. Draw builds a 40-point LineRenderer circle tinted per
 * effect and passes it to the Fade coroutine, which grows it, fades it and destroys it. ShamanHeal
 * first tries a particle copy of a game prefab, which is stripped of non-visual components and
 * cached per ZNetScene.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RentaZa
{
    internal static class TalentVfx
    {
        /// <summary>
        /// Sent over the wire as an int, and the handler accepts only indices from zero through
        /// ShamanHeal, so an entry placed after ShamanHeal would be rejected on receipt.
        /// </summary>
        internal enum Effect
        {
            Hearthsong,
            Hearthfire,
            Frost,
            Rage,
            Stealth,
            Hunt,
            Forge,
            Ward,
            ScorchedGround,
            ShamanHeal
        }

        private const string Rpc = "RentaZa.Effect";
        private static Material material;

        internal static void RegisterRpc()
        {
            // Needs ZRoutedRpc.instance to exist when called.
            ZRoutedRpc.instance.Register<Vector3, int, float>(
                Rpc,
                (_, at, effect, radius) =>
                {
                    Player player = Player.m_localPlayer;
                    // Drops the call when there is no local player, when the point is more than 45
                    // m away (compared squared, 2025, to skip a square root), or when the index or
                    // radius is out of range; the negated comparisons also reject a NaN radius.
                    if (player == null ||
                        !((player.transform.position - at).sqrMagnitude <= 45f * 45f) ||
                        effect < 0 || effect > (int)Effect.ShamanHeal ||
                        !(radius > 0f) || !(radius <= 40f))
                    {
                        return;
                    }

                    Draw(at, (Effect)effect, radius);
                });
        }

        internal static void Hearthsong(Vector3 at, float radius) =>
            Play(at, Effect.Hearthsong, radius);

        internal static void Hearthfire(Vector3 at) =>
            Play(at, Effect.Hearthfire, 10f);

        internal static void ArrowImpact(Vector3 at) =>
            Play(at, Effect.Frost, 0.65f);

        internal static void Play(Vector3 at, Effect type, float radius)
        {
            if (ZRoutedRpc.instance != null)
            {
                // Target 0L addresses all peers, and the return leaves drawing to the RPC handler.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, at, (int)type, radius);
                return;
            }

            Draw(at, type, radius);
        }

        private static void Draw(Vector3 at, Effect type, float radius)
        {
            if (type == Effect.ShamanHeal && PlayShamanHeal(at))
            {
                return;
            }

            // Created once on first use and shared by every ring through sharedMaterial; without
            // the shader nothing is drawn.
            if (material == null)
            {
                Shader shader = Shader.Find("Sprites/Default");
                if (shader == null)
                {
                    return;
                }

                material = new Material(shader);
            }

            Color color;
            switch (type)
            {
                case Effect.Frost: color = new Color(0.48f, 0.86f, 1f); break;
                case Effect.Rage: color = new Color(1f, 0.26f, 0.13f); break;
                case Effect.Stealth: color = new Color(0.62f, 0.45f, 0.94f); break;
                case Effect.ShamanHeal: color = new Color(0.35f, 1f, 0.45f); break;
                case Effect.Hunt: color = new Color(0.56f, 0.89f, 0.36f); break;
                case Effect.Forge: color = new Color(1f, 0.56f, 0.2f); break;
                case Effect.ScorchedGround: color = new Color(0.85f, 0.23f, 0.06f); break;
                case Effect.Ward: color = new Color(0.6f, 0.78f, 1f); break;
                // Covers Hearthsong and Hearthfire.
                default: color = new Color(1f, 0.76f, 0.32f); break;
            }

            GameObject visual = new GameObject("Telverel " + type);
            visual.transform.position = at + Vector3.up * 0.15f;
            LineRenderer ring = visual.AddComponent<LineRenderer>();
            ring.sharedMaterial = material;
            // Local points let Fade scale the ring around its centre through localScale.
            ring.useWorldSpace = false;
            ring.loop = true;
            ring.startColor = ring.endColor = color;
            // For example, Hearthfire's 10 m radius gets 0.11, while ArrowImpact's 0.65 m radius
            // gets 0.065.
            ring.widthMultiplier = radius > 5f ? 0.11f : 0.065f;
            Vector3[] points = new Vector3[40];
            for (int i = 0; i < points.Length; i++)
            {
                // For example, i = 10 gives angle π/2, so the point is (0, 0, radius).
                float angle = Mathf.PI * 2f * i / points.Length;
                points[i] = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
            }
            ring.positionCount = points.Length;
            ring.SetPositions(points);
            // ScorchedGround lasts 3 s at any radius; other effects last 0.85 s above 5 m and 0.45
            // s otherwise.
            Plugin.I.StartCoroutine(Fade(ring, color,
                type == Effect.ScorchedGround ? 3f : radius > 5f ? 0.85f : 0.45f,
                type == Effect.ScorchedGround));
        }

        private static GameObject shamanVisual;
        private static ZNetScene shamanScene;

        private static bool PlayShamanHeal(Vector3 at)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null)
            {
                return false;
            }

            // Rebuilds the template when the scene instance changes. shamanScene is set before the
            // prefab check, so a missing prefab is not looked up again for the same scene.
            if (scene != shamanScene)
            {
                if (shamanVisual != null)
                {
                    UnityEngine.Object.Destroy(shamanVisual);
                }

                shamanScene = scene;
                GameObject prefab = scene.GetPrefab("shaman_heal_aoe");
                if (prefab == null)
                {
                    return false;
                }

                // Instantiating under an inactive parent keeps the copy's components from running
                // Awake before they are stripped.
                GameObject setup = new GameObject("Shaman heal visual setup");
                setup.SetActive(false);
                shamanVisual = UnityEngine.Object.Instantiate(prefab, setup.transform);
                shamanVisual.SetActive(false);
                foreach (Component behaviour in shamanVisual.GetComponentsInChildren<Component>(true))
                {
                    if (behaviour == null ||
                        behaviour is Transform ||
                        behaviour is ParticleSystem ||
                        behaviour is Renderer ||
                        behaviour is Light)
                    {
                        continue;
                    }

                    // Removed immediately so the template holds only visual components before it
                    // is reparented and cloned.
                    UnityEngine.Object.DestroyImmediate(behaviour);
                }
                shamanVisual.transform.SetParent(null, false);
                UnityEngine.Object.Destroy(setup);
                // A copy with no particle system is discarded, and this scene then falls back to
                // the ring.
                if (shamanVisual.GetComponentInChildren<ParticleSystem>(true) == null)
                {
                    UnityEngine.Object.Destroy(shamanVisual);
                    shamanVisual = null;
                }
            }

            if (shamanVisual == null)
            {
                return false;
            }

            // The cached template stays inactive; each use clones it, activates the clone, plays
            // it and destroys it after 2 s.
            GameObject instance = UnityEngine.Object.Instantiate(shamanVisual, at, Quaternion.identity);
            instance.SetActive(true);
            ParticleSystem[] systems = instance.GetComponentsInChildren<ParticleSystem>();
            for (int i = 0; i < systems.Length; i++)
            {
                systems[i].Play(false);
            }
            UnityEngine.Object.Destroy(instance, 2f);
            return true;
        }

        private static IEnumerator Fade(
            LineRenderer ring,
            Color color,
            float duration,
            bool scorched)
        {
            float elapsed = 0f;
            // Stops early if the ring was destroyed elsewhere.
            while (elapsed < duration && ring != null)
            {
                float progress = elapsed / duration;
                if (!scorched)
                {
                    ring.transform.localScale = Vector3.one *
                        Mathf.Lerp(0.72f, 1f, progress);
                }
                // Scorched rings stay opaque until 75% of the duration and then fade. With 3 s,
                // fading starts at 2.25 s, and progress 0.875 gives alpha 0.5.
                color.a = scorched
                    ? 1f - Mathf.InverseLerp(0.75f, 1f, progress)
                    : 1f - progress;
                ring.startColor = ring.endColor = color;
                yield return null;
                // Unscaled time keeps the fade at real-time speed when the time scale changes.
                elapsed += Time.unscaledDeltaTime;
            }

            if (ring != null)
            {
                UnityEngine.Object.Destroy(ring.gameObject);
            }
        }
    }
}
