/*
 * Keeps a rage countdown in step across clients. The owning client stores an absolute end time and
 * a total length on its player's ZDO, and Draw reads these for every loaded player and paints a
 * label and bar above each head. OwnerTick must run regularly on the owner for the data to exist.
 * Draw makes GUI calls, so it only works inside Unity's OnGUI pass.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OriginalRaces
{
    // Over-head countdown while a Berserkir stands with Undying Rage. The owning client writes
    // the remaining seconds to the player's ZDO; everyone else reads and draws it.
    internal static class RageTag
    {
        /// <summary>
        /// Both keys are hashed from fixed strings, so the owner and the readers agree on them
        /// without any shared state.
        /// </summary>
        private static readonly int EndKey = StringExtensionMethods.GetStableHashCode("RotR_RageEnd");
        private static readonly int TotalKey = StringExtensionMethods.GetStableHashCode("RotR_RageTotal");
        private const float OwnerEvery = 0.2f;
        private const float MaxDistance = 40f;

        /// <summary>
        /// Starting at -1 makes the first computed value, even 0, get written.
        /// </summary>
        private static long lastEnd = -1;
        private static float ownerTimer;
        private static GUIStyle style;

        // owner side: keep the synced end time current
        internal static void OwnerTick(Player p, float dt)
        {
            // ownerTimer starts at 0, so the first call writes at once and later calls write only
            // every 0.2 seconds.
            ownerTimer -= dt;
            if (ownerTimer > 0f) return;
            ownerTimer = OwnerEvery;
            ZNetView v = p.GetComponent<ZNetView>();
            if (v == null || !v.IsValid() || !v.IsOwner() || ZNet.instance == null) return;
            // This is the end time in milliseconds of network time, or 0 when not in rage or dead.
            // For example, network time 500.0 s with 12.5 s left gives 512500.
            long end = Berserkir.InRage && !p.IsDead()
                ? (long)((ZNet.instance.GetTimeSeconds() + Berserkir.RageSecondsLeft) * 1000.0) : 0L;
            // While rage counts down, time plus seconds-left stays nearly constant, so drift under
            // 250 ms is ignored rather than rewriting the ZDO. A change to or from 0 is always
            // written.
            if (end == lastEnd || (end > 0 && lastEnd > 0 && System.Math.Abs(end - lastEnd) < 250))
                return;
            ZDO zdo = v.GetZDO();
            zdo.Set(EndKey, end);
            zdo.Set(TotalKey, Berserkir.RageTotal);
            lastEnd = end;
        }

        internal static void Draw()
        {
            if (Plugin.RageTimerOn == null || !Plugin.RageTimerOn.Value
                || Hud.instance == null || Hud.IsUserHidden() || ZNet.instance == null) return;
            Camera cam = Utils.GetMainCamera();
            if (cam == null) return;
            double now = ZNet.instance.GetTimeSeconds();
            // This scales against a 1080-pixel-high screen: at 1440 pixels s is about 1.33, and
            // the font size 16 × 1.1 × 1.33 rounds to 23.
            float s = Screen.height / 1080f;
            // GUI.skin can only be read during OnGUI, so the style is built on the first draw and
            // then reused.
            if (style == null)
                style = new GUIStyle(GUI.skin.label)
                { fontStyle = FontStyle.Bold, alignment = TextAnchor.LowerCenter, wordWrap = false };
            style.fontSize = Mathf.RoundToInt(16f * 1.1f * s);
            foreach (Player pl in Player.GetAllPlayers())
            {
                if (pl == null || pl.IsDead()) continue;
                ZNetView v = pl.GetComponent<ZNetView>();
                if (v == null || !v.IsValid()) continue;
                long endAt = v.GetZDO().GetLong(EndKey, 0L);
                if (endAt <= 0) continue;
                float left = (float)(endAt / 1000.0 - now);
                if (left <= 0f) continue;
                // Taking the maximum with left and 1 keeps the bar ratio at most 1 and avoids
                // dividing by zero when no total was stored.
                float total = Mathf.Max(v.GetZDO().GetFloat(TotalKey, 0f), left, 1f);
                Vector3 head = pl.GetHeadPoint() + Vector3.up * 0.55f;
                float dist = Vector3.Distance(cam.transform.position, head);
                if (dist > MaxDistance) continue;
                Vector3 sp = cam.WorldToScreenPoint(head);
                // A depth of zero or less means the head is behind the camera.
                if (sp.z <= 0f) continue;
                // GUI coordinates run top-down while screen points run bottom-up, so the y value
                // is flipped.
                float cx = sp.x, y = Screen.height - sp.y;
                // Alpha is full within 32 m and fades to 0 at 40 m; at 36 m it is 0.5.
                float alpha = Mathf.Clamp01((MaxDistance - dist) / 8f);
                string label = "UNDYING RAGE  " + left.ToString("0.0");
                Rect r = new Rect(cx - 200f * s, y - 34f * s, 400f * s, 30f * s);
                Color prev = GUI.color;
                // black drop shadow for contrast, red text, and a shortening bar below it
                style.normal.textColor = new Color(0f, 0f, 0f, 0.9f * alpha);
                // Eight copies, offset by 2 × s pixels in every direction, form the outline.
                for (int ox = -1; ox <= 1; ox++)
                    for (int oy = -1; oy <= 1; oy++)
                        if (ox != 0 || oy != 0)
                            GUI.Label(new Rect(r.x + ox * 2f * s, r.y + oy * 2f * s, r.width, r.height),
                                label, style);
                style.normal.textColor = new Color(1f, 0.16f, 0.1f, alpha);
                GUI.Label(r, label, style);
                float barW = 150f * s, barH = 6f * s;
                // The fill width shrinks from 150 × s as left falls relative to total, and it
                // stays centered on cx.
                float w = barW * Mathf.Clamp01(left / total);
                GUI.color = new Color(0f, 0f, 0f, 0.65f * alpha);
                GUI.DrawTexture(new Rect(cx - barW / 2f - 1.5f * s, y - 1.5f * s,
                    barW + 3f * s, barH + 3f * s), Texture2D.whiteTexture);
                GUI.color = new Color(0.9f, 0.14f, 0.08f, alpha);
                GUI.DrawTexture(new Rect(cx - w / 2f, y, w, barH), Texture2D.whiteTexture);
                // Restoring the color keeps later GUI drawing from being tinted.
                GUI.color = prev;
            }
        }
    }
}
