/*
 * Grows chests that the local player builds, by the rank of the "chest.size" talent, and keeps the
 * grown size on the chest's ZDO so it comes back later. When a piece's creator is set, OnBuilt
 * asks Bigger for a new width and height, stores them under two ZDO keys and applies them. Before
 * Container's Awake and Load run, FromZdo reads those keys back and reapplies them, never below
 * the chest's current size. Apply writes the Container's fields and, when an inventory exists at
 * another size, that inventory's private width and height too.
 */
using HarmonyLib;
using UnityEngine;

namespace RentaZa
{
    /// <summary>The choice-granted chest slots, applied to chests as they are built.</summary>
    internal static class ChestSize
    {
        /// <summary>
        /// Absent keys read as 0, which FromZdo takes to mean the chest was never grown.
        /// </summary>
        private const string KeyW = "EST_ChestW";
        private const string KeyH = "EST_ChestH";

        /// <summary>
        /// Each of the three prefabs has its own rank threshold. Example: piece_chest_wood at 5x2
        /// with rank 1 gives 6x2, and piece_chest_warderobe 7 wide at rank 3 gives 9, clamped to 8.
        /// Any other prefab keeps w and h and returns false.
        /// </summary>
        private static bool Bigger(string prefab, int rank, int w, int h,
            out int nw, out int nh)
        {
            nw = w;
            nh = h;

            switch (prefab)
            {
                case "piece_chest_wood":        if (rank >= 1) nw = w + 1; break;
                case "piece_chest":             if (rank >= 2) nh = h + 1; break;
                case "piece_chest_warderobe":   if (rank >= 3) nw = w + 2; break;
            }

            // Eight columns at most.
            nw = Mathf.Min(nw, 8);

            // If the clamp undoes the growth because the chest is already 8 wide, false is
            // returned and nothing is stored.
            return nw != w || nh != h;
        }

        /// <summary>
        /// Sets the container's size, and its inventory's too once that exists.
        /// </summary>
        private static void Apply(Container c, int w, int h)
        {
            c.m_width = w;
            c.m_height = h;

            Inventory inv = c.GetInventory();
            // With no inventory yet, the container fields set above are the only size written.
            if (inv == null || (inv.GetWidth() == w && inv.GetHeight() == h))
                return;

            // An inventory already built keeps its own size unless it is written too.
            Traverse.Create(inv).Field("m_width").SetValue(w);
            Traverse.Create(inv).Field("m_height").SetValue(h);
        }

        // ----- restoring a grown chest ----------------------------------------

        [HarmonyPatch(typeof(Container), "Awake")]
        private static class OnAwake
        {
            /// <summary>
            /// Runs before Awake's own body, so the stored size is already on the container.
            /// </summary>
            private static void Prefix(Container __instance)
            {
                FromZdo(__instance);
            }
        }

        [HarmonyPatch(typeof(Container), "Load")]
        private static class OnLoad
        {
            /// <summary>
            /// Runs again before Load, so an inventory that exists by then is resized through
            /// Apply.
            /// </summary>
            private static void Prefix(Container __instance)
            {
                FromZdo(__instance);
            }
        }

        private static void FromZdo(Container c)
        {
            ZNetView view = c.GetComponent<ZNetView>();
            ZDO z = view != null ? view.GetZDO() : null;
            if (z == null)
                return;

            // Example: stored 6x2 on a chest that is 5x2 gives 6x2, and the Max below raises any
            // stored value smaller than the current size.
            int w = z.GetInt(KeyW, 0);
            int h = z.GetInt(KeyH, 0);
            if (w <= 0 || h <= 0)
                return;

            // Never smaller than the chest's own size.
            Apply(c, Mathf.Max(w, c.m_width), Mathf.Max(h, c.m_height));
        }

        // ----- a chest built with the rank -------------------------------------

        [HarmonyPatch(typeof(Piece), "SetCreator")]
        private static class OnBuilt
        {
            private static void Postfix(Piece __instance, long uid)
            {
                // Only pieces the local player places are grown, since the rank comes from the
                // local player's talents.
                Player me = Player.m_localPlayer;
                if (me == null || uid != me.GetPlayerID())
                    return;

                // The talent value is rounded to a whole rank, and 0 or less means no growth.
                int rank = Mathf.RoundToInt(Talents.V("chest.size"));
                if (rank <= 0)
                    return;

                Container c = __instance.GetComponent<Container>();
                ZNetView view = __instance.GetComponent<ZNetView>();
                if (c == null || view == null || !view.IsValid() || !view.IsOwner())
                    return;

                int nw, nh;
                if (!Bigger(Utils.GetPrefabName(__instance.gameObject), rank, c.m_width, c.m_height,
                        out nw, out nh))
                    return;

                // Stored before Apply, so later Awake and Load calls restore this same size.
                view.GetZDO().Set(KeyW, nw);
                view.GetZDO().Set(KeyH, nh);
                Apply(c, nw, nh);
            }
        }
    }
}
