using HarmonyLib;
using System.Linq;
using UnityEngine;

namespace OriginalRaces
{
    // Race looks: the skin tone is a point on the character creator's own scale from its lightest to its darkest
    // (learned from the creator when it is found), the hair colour comes from the creator's tone and level sliders,
    // and hair and beard come from the race's presets. NoBeard races never keep a beard; RequireDarkSkin ones are
    // put back to their preset tone if the skin shows too light.
    internal static class Looks
    {
        /// <summary>
        /// These are the fallback ends of the scales, used until a creator is found.
        /// </summary>
        static Color skin0 = new Color(1f, 0.85f, 0.75f);
        static Color skin1 = new Color(0.35f, 0.2f, 0.14f);
        static Color hair0 = new Color(1f, 0.9f, 0.6f);
        static Color hair1 = new Color(0.5f, 0.3f, 0.15f);
        static float hairMin = 0.1f, hairMax = 1f;
        static bool colorsKnown;

        /// <summary>
        /// This also finds inactive objects. Only one with a skin-hue slider counts, and null is
        /// returned when none is found.
        /// </summary>
        static PlayerCustomizaton Customizer() =>
            Resources.FindObjectsOfTypeAll<PlayerCustomizaton>().FirstOrDefault(c => c != null && c.m_skinHue != null);

        /// <summary>
        /// With no creator, the previous colours stay.
        /// </summary>
        static void LearnColors(PlayerCustomizaton pc)
        {
            if (pc == null) return;
            skin0 = pc.m_skinColor0; skin1 = pc.m_skinColor1;
            hair0 = pc.m_hairColor0; hair1 = pc.m_hairColor1;
            hairMin = pc.m_hairMinLevel; hairMax = pc.m_hairMaxLevel;
            colorsKnown = true;
        }

        static float Lum(Color c) => 0.3f * c.r + 0.59f * c.g + 0.11f * c.b;
        static bool Skin1IsDarker => Lum(skin1) < Lum(skin0);
        // The skin-tone slider is not guaranteed to run light-to-dark, so darkness is turned into a slider value.
        static float SkinSlider(float darkness) => Skin1IsDarker ? darkness : 1f - darkness;
        static Vector3 V(Color c) => new Vector3(c.r, c.g, c.b);

        /// <summary>
        /// Returns 0 at the lightest end of the creator's scale and 1 at the darkest, whichever
        /// slider end that is, clamped to that range. E.g. end brightnesses of 0.9 and 0.3 with
        /// skin at 0.6 give 0.5.
        /// </summary>
        static float Darkness(Vector3 skin)
        {
            float d0 = Lum(skin0), d1 = Lum(skin1);
            float l = 0.3f * skin.x + 0.59f * skin.y + 0.11f * skin.z;
            float d = Mathf.Approximately(d0, d1) ? 0f : Mathf.InverseLerp(d0, d1, l);
            return Skin1IsDarker ? d : 1f - d;
        }

        // The name of the item prefab whose item name is the given key.
        static string PrefabFor(string key)
        {
            if (ObjectDB.instance == null || key == null) return null;
            foreach (GameObject prefab in ObjectDB.instance.m_items)
            {
                ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                // The first matching item wins.
                if (item != null && item.m_itemData.m_shared.m_name == key) return prefab.name;
            }
            return null;
        }

        // The item name of a worn prefab, for judging an existing character against the race's requirements.
        static string KeyFor(string prefab)
        {
            if (ObjectDB.instance == null || string.IsNullOrEmpty(prefab)) return null;
            GameObject g = ObjectDB.instance.GetItemPrefab(prefab);
            ItemDrop item = g != null ? g.GetComponent<ItemDrop>() : null;
            return item != null ? item.m_itemData.m_shared.m_name : null;
        }

        /// <summary>
        /// When no creator is found, the name BeardNone is used.
        /// </summary>
        static string NoBeardName()
        {
            PlayerCustomizaton pc = Customizer();
            return pc != null && pc.m_noBeard != null ? pc.m_noBeard.name : "BeardNone";
        }

        static void SetSkin(Player p, PlayerCustomizaton pc, float darkness)
        {
            float slider = SkinSlider(darkness);
            if (pc != null && pc.m_skinHue != null) pc.m_skinHue.value = slider;    // the drag-slider's own value
            p.SetSkinColor(V(Color.Lerp(skin0, skin1, slider)));                    // and the mesh right away
        }

        internal static void ApplyPreset(Player p, RaceDef r, PlayerCustomizaton pc)
        {
            pc = pc ?? Customizer();
            LearnColors(pc);
            SetSkin(p, pc, r.SkinDarkness);
            if (pc != null && pc.m_hairTone != null) pc.m_hairTone.value = r.HairTone;
            if (pc != null && pc.m_hairLevel != null) pc.m_hairLevel.value = r.HairLevel;
            // Tone picks between the two hair colours and level scales the brightness: level 0.5
            // with the range 0.1 to 1 gives 0.55. The alpha is dropped.
            p.SetHairColor(V(Color.Lerp(hair0, hair1, r.HairTone) * Mathf.Lerp(hairMin, hairMax, r.HairLevel)));
            string hair = PrefabFor(r.PresetHair);
            if (hair != null) p.SetHair(hair);
            string beard = PrefabFor(r.PresetBeard);
            // Beards are set only for player model 0.
            if (beard != null && p.GetPlayerModel() == 0) p.SetBeard(beard);
            // The race checks also run on the preset, so NoBeard removes a preset beard.
            EnforceLook(p, r, pc);
        }

        // Puts back hair, beard and skin tone that the race does not allow. Returns true when something changed.
        internal static bool EnforceLook(Player p, RaceDef r, PlayerCustomizaton pc)
        {
            bool changed = false;
            if (r.RequiredHair != null)
            {
                string current = KeyFor(p.GetHair());
                // A hair whose item name cannot be found counts as not allowed and is replaced by
                // the preset.
                if (!r.RequiredHair.Contains(current))
                {
                    string preset = PrefabFor(r.PresetHair);
                    // If the preset hair is not found, the hair stays and nothing counts as
                    // changed.
                    if (preset != null) { p.SetHair(preset); changed = true; }
                }
            }
            if (r.RequiredBeard != null && p.GetPlayerModel() == 0
                && !r.RequiredBeard.Contains(KeyFor(p.GetBeard())))
            {
                string preset = PrefabFor(r.PresetBeard);
                if (preset != null) { p.SetBeard(preset); changed = true; }
            }
            // This is checked after RequiredBeard, so a race with NoBeard loses even its preset
            // beard. An empty beard counts as none.
            if (r.NoBeard && p.GetPlayerModel() == 0)
            {
                string none = NoBeardName();
                string beard = p.GetBeard();
                if (!string.IsNullOrEmpty(beard) && beard != none) { p.SetBeard(none); changed = true; }
            }
            if (r.RequireDarkSkin)
            {
                // The creator's real ends are learned here so that Darkness does not measure
                // against the fallbacks.
                if (pc == null && !colorsKnown) LearnColors(Customizer());
                // The skin colour is read by reflection from a private field on each check.
                Vector3 skin = (Vector3)AccessTools.Field(typeof(Player), "m_skinColor").GetValue(p);
                // Tones less than 80% of the way to the darkest end are put back to the preset.
                // With pc null, only the mesh changes.
                if (Darkness(skin) < 0.8f) { SetSkin(p, pc, r.SkinDarkness); changed = true; }
            }
            return changed;
        }

        // Corrects the look of a character already in the world.
        internal static void ApplyInWorld(Player p, RaceDef r)
        {
            // With no creator passed, the sliders are left alone and only the character changes.
            EnforceLook(p, r, null);
        }
    }
}
