using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace OriginalRaces
{
    /// <summary>
    /// Dwegir gear: 2 light slots for heavy items, crafted items have more durability, and
    /// the Forge of Potential idol gives better luck.
    /// </summary>
    static class Dwegir
    {
        private const string CraftedKey = "RotR.Dwegir";
        const string PouchKey = "RotR.Pouch";                 // old build, migrated

        /// <summary>Before DoCrafting: inventory snapshot (to find new items).</summary>
        static HashSet<ItemDrop.ItemData> before;

        static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> CraftUpgrade =
            AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_craftUpgradeItem");
        static readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> GridElements =
            AccessTools.FieldRefAccess<InventoryGrid, List<InventoryElement>>("m_elements");

        /// <summary>
        /// Without Deep Delve, success is capped at 95%.
        /// </summary>
        internal const float MaxUpgradeSuccess = 0.95f;       // without Deep Delve: nothing forges surely
        internal const float MaxUpgradeSuccessDelve = 1f;     // Deep Delve: forges are sure

        static bool IsDwegir(Player p)
        {
            return p != null && Effects.Is(p, r => r.Pouch);
        }

        /// <summary>What's left of a light slot's weight.</summary>
        static float Factor => Mathf.Clamp01(Plugin.PouchWeightFactor.Value - TalentHooks.V("pouch.factor"));

        static bool ThirdSlot => TalentHooks.V("pouch.slots") > 0f;

        /// <summary>A light slot: far-right column, grid rows 1 and 2 (and 3 with the third slot), i.e. under hotbar slot 8.</summary>
        private static bool IsLightSlot(int x, int y, int width)
        {
            // Row 0 is the hotbar, so rows 1 and 2 are the first two inventory rows. Row 3 counts
            // only while the talent value is above zero.
            return x == width - 1 && (y == 1 || y == 2 || (y == 3 && ThirdSlot));
        }

        private static bool InLightSlot(ItemDrop.ItemData it, Inventory inv)
        {
            // gridPos row 0 is the hotbar
            return it != null && IsLightSlot(it.m_gridPos.x, it.m_gridPos.y, inv.GetWidth());
        }

        /// <summary>Weight kept off the bill: every piece in a light slot still weighs (Factor) of what's printed.</summary>
        static float Saved(Inventory inv)
        {
            float save = 0f;
            foreach (var it in inv.GetAllItems())
                if (InLightSlot(it, inv)) save += it.GetWeight() * (1f - Factor);
            return save;
        }

        /// <summary>Text line: the weight the light slots save.</summary>
        internal static string LightSlotsText(Player p)
        {
            // The saving is shown with at most one decimal.
            return p == null ? "" : "light slots save " + Saved(p.GetInventory()).ToString("0.#") + " weight";
        }

        /// <summary>Paint the empty light slots (call after the talent picture is redone).</summary>
        internal static void RefreshFeathers(Player player)
        {
            var gui = InventoryGui.instance;
            if (player != Player.m_localPlayer || gui == null || gui.m_playerGrid == null) return;
            var grid = gui.m_playerGrid;
            var els = GridElements(grid);
            if (els != null) FeatherSlots.Refresh(grid, els);
        }
        /// <summary>Old Dwegir pouch from the first try: give its contents back to the inventory.</summary>
        private static void MigrateOldPouch(Player p)
        {
            if (!p.m_customData.TryGetValue(PouchKey, out var data)) return;
            // The key is removed before the data is read, so a corrupt or empty pouch is dropped
            // for good and the migration never repeats. Tick calls this every time, and after the
            // first run it stops at the lookup.
            p.m_customData.Remove(PouchKey);
            if (string.IsNullOrEmpty(data)) return;
            try
            {
                var pouch = new Inventory("Dwegir pouch", null, 2, 1);
                pouch.Load(new ZPackage(Convert.FromBase64String(data)));
                var inv = p.GetInventory();
                int back = 0;
                foreach (var it in new List<ItemDrop.ItemData>(pouch.GetAllItems()))
                {
                    // When the inventory is full, the item is dropped one unit above the player.
                    // It is still counted as returned.
                    if (!inv.AddItem(it))
                        ItemDrop.DropItem(it, it.m_stack, p.transform.position + Vector3.up, Quaternion.identity);
                    back++;
                }
                if (back > 0)
                    p.Message(MessageHud.MessageType.Center,
                        "The Dwegir pouch is gone: its items are back in your inventory. Your 2 light slots (feather, under hotbar slot 8) weigh half.");
                Plugin.Log.LogInfo("Old Dwegir pouch emptied into the inventory (" + back + " items).");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Could not read the old Dwegir pouch: " + e.Message); }
        }

        // ------------------------- dual pickaxe attack level -------------------------

        const string DualPrefix = "PickaxeDualMiner";

        internal static bool IsDualPick(ItemDrop.ItemData w)
        {
            return w != null && w.m_dropPrefab != null && w.m_dropPrefab.name.StartsWith(DualPrefix, StringComparison.Ordinal);
        }

        private static bool PickaxeRace(Player p)
        {
            return p != null && Effects.Is(p, r => r.Skill1 == Skills.SkillType.Pickaxes || r.Skill2 == Skills.SkillType.Pickaxes);
        }

        /// <summary>Attack-skill reads from a dual pickaxe: count them as Pickaxes, so the
        /// Pickaxe-only attack bonuses reach it and its own attack XP goes to Pickaxes.</summary>
        private static void RemapDualPick(Character c, ref Skills.SkillType skill)
        {
            // Pickaxes needs no remap, and None is left alone.
            if (skill == Skills.SkillType.Pickaxes || skill == Skills.SkillType.None) return;
            var p = c as Player;
            if (p == null) return;
            var w = p.GetCurrentWeapon();
            // Only a read of the weapon's own skill is remapped. Reads of any other skill pass
            // through while the dual pickaxe is held.
            if (!IsDualPick(w) || w.m_shared.m_skillType != skill || !PickaxeRace(p)) return;
            // HashSet.Add is true only the first time, so each prefab is logged once.
            if (loggedDual.Add(w.m_dropPrefab.name))
                Plugin.Log.LogInfo("Dual pickaxe " + w.m_dropPrefab.name + " trains " + skill + "; it counts as Pickaxes for this race.");
            skill = Skills.SkillType.Pickaxes;
        }

        private static readonly HashSet<string> loggedDual = new HashSet<string>();
        // ------------------------- forging: durability and luck -------------------------

        private static float idolChance = 0.65f, idolBreak = 0f;

        internal static void Tick(Player p)
        {
            if (p == null) return;
            MigrateOldPouch(p);
            if (InventoryGui.IsVisible()) RefreshFeathers(p);
        }

        /// <summary>The light-slot feather, drawn over the empty slot itself. The inventory
        /// repaints its slots constantly, so this runs after every repaint.</summary>
        [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
        private static class FeatherSlots
        {
            /// <summary>
            /// Runs after other UpdateGui postfixes, so the feather is placed after their changes.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            static void Postfix(InventoryGrid __instance, List<InventoryElement> ___m_elements)
            {
                Refresh(__instance, ___m_elements);
            }

            /// <summary>The loop, on its own: also the way to paint the feathers on demand.</summary>
            internal static void Refresh(InventoryGrid grid, List<InventoryElement> elements)
            {
                var gui = InventoryGui.instance;
                // Only the local player's grid gets feathers. Container grids are left untouched.
                if (gui == null || grid != gui.m_playerGrid) return;
                var p = Player.m_localPlayer;
                bool dwegir = IsDwegir(p);
                int width = dwegir ? p.GetInventory().GetWidth() : 0;

                foreach (var el in elements)
                {
                    if (el == null) continue;
                    var pos = el.Position;
                    // For a non-Dwegir player this is always false, so any feathers left over are
                    // destroyed.
                    bool wanted = dwegir && IsLightSlot(pos.x, pos.y, width);
                    var found = el.transform.Find("RotR_Feather");
                    if (!wanted)
                    {
                        if (found != null) UnityEngine.Object.Destroy(found.gameObject);
                        continue;
                    }
                    if (found == null)
                    {
                        var sprite = Portraits.IconSprite("LightSlot");
                        // Without the sprite, the rest of this pass is abandoned and retried on
                        // the next repaint.
                        if (sprite == null) return;
                        var go = new GameObject("RotR_Feather", typeof(RectTransform), typeof(RawImage));
                        var rt = (RectTransform)go.transform;
                        rt.SetParent(el.transform, false);
                        rt.anchorMin = new Vector2(0.08f, 0.08f);
                        rt.anchorMax = new Vector2(0.92f, 0.92f);
                        rt.offsetMin = rt.offsetMax = Vector2.zero;
                        var img = go.GetComponent<RawImage>();
                        img.texture = sprite.texture;
                        img.color = new Color(1f, 1f, 1f, 0.55f);
                        // Clicks and drags pass through the feather to the slot underneath.
                        img.raycastTarget = false;
                        found = rt;
                    }
                    if (!found.gameObject.activeSelf) found.gameObject.SetActive(true);
                    var raw = found.GetComponent<RawImage>();
                    if (raw != null && !raw.enabled) raw.enabled = true;
                    // The sibling order is changed only when it is off, so repaints do not reorder
                    // the hierarchy every frame.
                    if (found.GetSiblingIndex() != el.transform.childCount - 1)
                        found.SetAsLastSibling();                     // and never behind the item
                }
            }
        }

        /// <summary>The tooltip names the saving right where the weight is read.</summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[] { typeof(int) })]
        private static class LightSlotTooltip
        {
            static void Postfix(ItemDrop.ItemData __instance, ref string __result)
            {
                try
                {
                    var p = Player.m_localPlayer;
                    if (p == null || __result == null || !IsDwegir(p)) return;
                    var inv = p.GetInventory();
                    // Items outside this inventory are skipped, even if their grid position
                    // matches a light slot.
                    if (!inv.ContainsItem(__instance) || !InLightSlot(__instance, inv)) return;
                    float w = __instance.GetWeight();
                    float shown = w * Factor;
                    __result += "\n<color=#9fd08a>Light slot: weighs " + shown.ToString("0.##") + " instead of "
                              + w.ToString("0.##") + " (-" + Mathf.RoundToInt((1f - Factor) * 100f) + "%)</color>";
                }
                catch (Exception) { }
            }
        }
        /// <summary>The Dwegir light slots: what lies there has the saved share of its weight
        /// taken off the local player's total weight.</summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetTotalWeight))]
        private static class LightSlotWeight
        {
            [HarmonyPriority(Priority.Low)]
            static void Postfix(Inventory __instance, ref float __result)
            {
                var p = Player.m_localPlayer;
                if (p == null || __instance != p.GetInventory() || !IsDwegir(p)) return;
                // The result is kept at zero or above after the saving is taken off.
                __result = Mathf.Max(0f, __result - Saved(__instance));
            }
        }

        [HarmonyPatch]
        private static class DualPickSkill
        {
            /// <summary>
            /// Methods that are not found are skipped, so the patch applies to whichever of the
            /// three exist.
            /// </summary>
            static IEnumerable<MethodBase> TargetMethods()
            {
                var st = new[] { typeof(Skills.SkillType) };
                foreach (var m in new[] { AccessTools.Method(typeof(Player), "GetSkillFactor", st),
                                          AccessTools.Method(typeof(Player), "GetRandomSkillFactor", st),
                                          AccessTools.Method(typeof(Player), "RaiseSkill", new[] { typeof(Skills.SkillType), typeof(float) }) })
                    if (m != null) yield return m;
            }

            /// <summary>
            /// __0 is the skill type, the first argument of each target.
            /// </summary>
            static void Prefix(Character __instance, ref Skills.SkillType __0)
            {
                RemapDualPick(__instance, ref __0);
            }
        }

        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyAttack))]
        private static class DualPickBuffs
        {
            private static readonly System.Reflection.FieldInfo SemChar = AccessTools.Field(typeof(SEMan), "m_character");
            static void Prefix(SEMan __instance, ref Skills.SkillType __0)
            {
                // Without the character field, attack modifiers are not remapped.
                if (SemChar != null) RemapDualPick(SemChar.GetValue(__instance) as Character, ref __0);
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        private static class Craft
        {
            static void Prefix(Player player)
            {
                // This holds the items present before crafting. Anything found afterwards but not
                // in this set is new.
                before = player == null ? null : new HashSet<ItemDrop.ItemData>(player.GetInventory().GetAllItems());
            }

            /// <summary>Marks the items this craft made as Dwegir work and fills their durability.</summary>
            [HarmonyPriority(Priority.Low)]
            static void Postfix(InventoryGui __instance, Player player)
            {
                // The snapshot is cleared on every path, so a later craft never compares against a
                // stale inventory.
                if (before == null || !IsDwegir(player)) { before = null; return; }
                // the items made by this craft: new AND crafted by this player
                var fresh = new List<ItemDrop.ItemData>();
                foreach (var it in player.GetInventory().GetAllItems())
                    if (!before.Contains(it) && it.m_crafterID == player.GetPlayerID()) fresh.Add(it);
                // an upgrade keeps the same item, so it never shows up above; add it
                var upgraded = CraftUpgrade(__instance);
                // An upgraded item was already in the snapshot, so the check above never picks it
                // up. It is added here from the GUI's upgrade field.
                if (upgraded != null && !fresh.Contains(upgraded)) fresh.Add(upgraded);
                foreach (var it in fresh)
                {
                    // Only items that use durability are marked and refilled.
                    if (!it.m_shared.m_useDurability) continue;   // arrows and such stay as they were
                    if (it.m_customData == null) it.m_customData = new Dictionary<string, string>();
                    it.m_customData[CraftedKey] = "1";
                    // The crafted key is set first, so this read already includes the Dwegir
                    // multiplier and the item starts at the raised maximum.
                    it.m_durability = it.GetMaxDurability();       // full roll, the multiplier counts
                    Plugin.Log.LogInfo("Dwegir craft: " + it.m_shared.m_name + " max durability " + it.GetMaxDurability().ToString("0"));
                }
                before = null;
            }
        }

        /// <summary>Crafted items: max durability multiplier.</summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetMaxDurability), new[] { typeof(int) })]
        private static class Durability
        {
            [HarmonyPriority(Priority.Low)]
            static void Postfix(ItemDrop.ItemData __instance, ref float __result)
            {
                // For example, a setting of 25 multiplies the maximum durability by 1.25.
                if (__instance.m_customData != null && __instance.m_customData.ContainsKey(CraftedKey))
                    __result *= 1f + Plugin.DwegirDurabilityPercent.Value / 100f;
            }
        }

        /// <summary>The Forge of Potential idol (upgrader resource in the upgrade recipe): its
        /// upgrade and break chances are read here, and the Dwegir forge luck is capped against them.</summary>
        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        private static class ReadIdol
        {
            static void Prefix(InventoryGui __instance)
            {
                // These go back to the defaults before each craft, so an idol read for an earlier
                // recipe does not carry over.
                idolChance = 0.65f;
                idolBreak = 0f;
                try
                {
                    var recipe = CraftRecipe(__instance);
                    var inv = Player.m_localPlayer?.GetInventory();
                    if (recipe?.m_resources == null) return;
                    foreach (var r in recipe.m_resources)
                    {
                        var item = r?.m_resItem?.m_itemData;
                        if (r != null && r.m_upgraderResource && item != null
                            && (inv == null || inv.HaveItem(item.m_shared.m_name, true)))
                        {
                            idolChance = item.m_shared.m_upgradeChance;
                            idolBreak = item.m_shared.m_breakChance;
                            break;
                        }
                    }
                }
                catch (Exception e) { Plugin.Log.LogWarning("Forge of Potential idol: " + e.Message); }
            }

            static readonly AccessTools.FieldRef<InventoryGui, Recipe> CraftRecipe =
                AccessTools.FieldRefAccess<InventoryGui, Recipe>("m_craftRecipe");
        }

        [HarmonyPatch(typeof(Player), nameof(Player.GetItemUpgradeChance))]
        private static class UpgradeLuck
        {
            [HarmonyPriority(Priority.Low)]
            static void Postfix(Player __instance, ref float __result)
            {
                if (!Effects.Is(__instance, r => r.UpgradeLuck)) return;
                // This local hides the static craft snapshot of the same name. Inside this method,
                // "before" is the roll as it came in.
                float before = __result;                     // lower is better
                bool delve = TalentHooks.PowerActive(__instance, "DeepDelve");
                float bonus = Plugin.DwegirUpgradeBonus.Value / 100f
                              + (delve ? Plugin.DeepDelveForge.Value / 100f + TalentHooks.V("delve.forge") : 0f)
                              + TalentHooks.V("forge.bonus");
                // the bonus may lift the idol's success chance up to the cap, no further
                float max = delve ? MaxUpgradeSuccessDelve : MaxUpgradeSuccess;
                // The bonus may only close the gap between the idol's own chance and the cap. With
                // an idol chance of 0.65 and a cap of 0.95, the gap is 0.30, so a 40% bonus is cut
                // to 30%. An idol already at or above the cap leaves a gap of 0 and gets no bonus
                // at all.
                float gap = Mathf.Max(0f, max - idolChance);
                bonus = Mathf.Clamp(bonus, 0f, gap);
                __result = Mathf.Max(0f, __result - bonus);
                // Steady Hands: the roll never goes above just under (1 - the idol's break chance)
                float worst = 1f - idolBreak - 0.001f;
                if (TalentHooks.V("cap.steadyHands") > 0f && idolBreak > 0f && __result > worst && worst > idolChance)
                    __result = worst;
                Plugin.Log.LogInfo("Dwegir forge luck: success " + Mathf.RoundToInt(idolChance * 100f)
                                   + "% + " + Mathf.RoundToInt(bonus * 100f) + "% (max "
                                   + Mathf.RoundToInt(max * 100f) + "%"
                                   + (delve ? ", Deep Delve" : "")
                                   + "); roll " + before.ToString("0.00") + " -> " + __result.ToString("0.00") + ", lower is better.");
            }
        }
    }
}
