using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace OriginalRaces
{
    static class CreatureFx
    {
        /// <summary>
        /// One list per key; an empty result is stored too, so Find runs once per key and a failed
        /// lookup stays empty.
        /// </summary>
        static readonly Dictionary<string, List<EffectList>> cache = new Dictionary<string, List<EffectList>>();

        // The named effects of a creature's ability whose words say what
        // they are for ('heal' for the Völvur, 'fire' for the Fuling), or
        // of any area attack as a fallback. Nothing is said per effect
        // by hand: any creature's ability is drawn from its own items.
        internal static void Play(string key, string creature, Func<ItemDrop, int> score, Vector3 at)
        {
            List<EffectList> lists;
            if (!cache.TryGetValue(key, out lists))
                cache[key] = lists = Find(key, creature, score);
            // A failing list is skipped so the rest still play.
            foreach (var list in lists)
                try { list.Create(at, Quaternion.identity, null, 1f, -1, default(ZDOID)); }
                catch (Exception) { }
        }

        static List<EffectList> Find(string key, string creature, Func<ItemDrop, int> score)
        {
            var result = new List<EffectList>();
            try
            {
                // Without a scene or the prefab, nothing is found.
                var prefab = ZNetScene.instance?.GetPrefab(creature);
                var h = prefab != null ? prefab.GetComponent<Humanoid>() : null;
                if (h == null) { Plugin.Log.LogInfo(key + " look: no " + creature); return result; }
                var candidates = new List<GameObject>();
                if (h.m_defaultItems != null) candidates.AddRange(h.m_defaultItems);
                if (h.m_randomWeapon != null) candidates.AddRange(h.m_randomWeapon);
                if (h.m_randomSets != null)
                    foreach (Humanoid.ItemSet set in h.m_randomSets)
                        if (set is not null and { m_items: not null }) candidates.AddRange(set.m_items);
                // Null entries and objects without ItemDrop are dropped, and an item listed in
                // several places is scored once.
                var items = candidates.Where(i => i != null).Select(i => i.GetComponent<ItemDrop>()).Where(d => d != null).Distinct().ToList()!;
                Plugin.Log.LogInfo(key + " look: " + creature + " has " +
                    string.Join(", ", items.Select(d => d.name)));
                // Only positive scores qualify; on a tie, the first item in candidate order wins.
                var best = items.Select(d => new { d, s = score(d) }).Where(x => x.s > 0).OrderByDescending(x => x.s).FirstOrDefault()?.d;
                if (best == null) { Plugin.Log.LogInfo(key + " look: no matching ability"); return result; }

                // Every named effect of the item's attacks themselves
                // (a fireball cast, an area pulse) and of the projectiles
                // they launch (a fireball in flight).
                var shared = best.m_itemData.m_shared;
                // Null attacks are filtered out below.
                var owners = new List<object> { shared, shared.m_attack, shared.m_secondaryAttack };
                var effectNames = new List<string>();
                foreach (var atk in new[] { shared.m_attack, shared.m_secondaryAttack })
                {
                    var proj = atk?.m_attackProjectile != null ? atk.m_attackProjectile.GetComponent<Projectile>() : null;
                    // A projectile is scanned only if it has hit effects.
                    if (proj?.m_hitEffects != null) owners.Add(proj);
                }
                foreach (var owner in owners.Where(o => o != null))
                    foreach (var f in owner.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)
                        .Where(f => f.FieldType == typeof(EffectList)))
                    {
                        var list = f.GetValue(owner) as EffectList;
                        var kept = list?.m_effectPrefabs?.Where(e => e is { m_enabled: true } && e.m_prefab != null && Visual(e.m_prefab)).ToArray();
                        if (kept != null && kept.Length > 0)
                        {
                            // A new list holding only the kept entries; the creature's own list is
                            // not changed.
                            result.Add(new EffectList { m_effectPrefabs = kept });
                            effectNames.AddRange(kept.Select(e => e.m_prefab!.name));
                        }
                    }
                Plugin.Log.LogInfo(key + " look: using " + best.name + " (" + string.Join(", ", effectNames.Distinct()) + ")");
            }
            catch (Exception e) { Plugin.Log.LogWarning(key + " look: " + e.Message); }
            return result;
        }

        // A visible burst or flash: no net identity, area damage,
        // projectile or creature of its own, so copying it never
        // spawns anything into the world.
        static bool Visual(GameObject g) =>
            g.GetComponentInChildren<ZNetView>(true) == null &&
            g.GetComponentInChildren<Aoe>(true) == null &&
            g.GetComponentInChildren<Projectile>(true) == null &&
            g.GetComponentInChildren<Character>(true) == null;

        // Higher for the word first in the list that the item's name
        // carries ('sangla_heal_spear': heal beats area attack; a fire
        // spear: fire beats both). 0 when none is hit.
        static int Has(ItemDrop d, params string[] words)
        {
            var n = d.name.ToLowerInvariant();
            for (int i = 0; i < words.Length; i++)
                if (n.Contains(words[i])) return words.Length - i;
            return 0;
        }

        internal static int ShamanHeal(ItemDrop d) => Has(d, "heal");
        internal static int FulingArea(ItemDrop d)
        {
            int named = Has(d, "fireball", "fire", "aoe", "nova");
            // Named matches score 11 to 14, always above an unnamed area attack's 5: "fireball"
            // gives 14, "nova" 11.
            if (named > 0) return 10 + named;
            var a = d.m_itemData.m_shared.m_attack;
            return a != null && a.m_attackType == Attack.AttackType.Area ? 5 : 0;
        }
    }
}
