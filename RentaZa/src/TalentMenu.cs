/*
 * Draws the talent screen and the small level strip on the HUD with Unity's immediate-mode GUI. It
 * also turns mouse input on that screen into spending, panning and zooming. Update runs once per
 * frame: it handles open requests, the menu key and Escape, and turns on a full-screen canvas that
 * catches UI clicks while the screen is open. OnGUI then draws one of three views: the HUD strip,
 * the portrait page, or the main view (trees on race art, plain star arms, or a profession page),
 * with screen-fixed bars, panels and tooltips on top. The drawing helpers record the star or
 * portrait under the mouse in hovered and portraitHovered. The tooltip and the click handling at
 * the end of OnGUI read those fields, so every draw call must come before that handling. Styles
 * must be built first, which OnGUI does before any drawing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace RentaZa
{
    /// <summary>The talent screen: the trees, the portrait page, the profession pages
    /// and the small level bar on the HUD, all drawn with IMGUI.</summary>
    internal sealed class TalentMenu
    {
        /// <summary>
        /// The one switch between the HUD strip and the full screen. It is set when the screen
        /// opens and cleared by Close. The pause-menu patch below also reads it.
        /// </summary>
        internal static bool Open;
        /// <summary>
        /// A canvas object made the first time the screen opens and then reused. Update keeps it
        /// active exactly while Open is set, so its transparent image takes the UI clicks and the
        /// game's own canvases do not get them.
        /// </summary>
        static GameObject blocker;

        /// <summary>Colours of the talent screen.</summary>
        static readonly Color Gold = new Color32(238, 196, 119, 255);
        /// <summary>
        /// Main text colour for titles, tree names, node labels and buttons.
        /// </summary>
        static readonly Color Ink = new Color32(247, 237, 217, 255);   // primary text
        /// <summary>
        /// Secondary text colour, used for the small notes and tier labels.
        /// </summary>
        static readonly Color Muted = new Color32(198, 186, 166, 255); // secondary text
        /// <summary>
        /// Border colour of the lodge cards, their rules and unearned rank pips.
        /// </summary>
        static readonly Color CardEdge = new Color32(100, 89, 72, 255);
        /// <summary>
        /// Colour of unlit links in the plain star-arm layout. LitTo and the point checks return it
        /// when a link's talents or point totals are not met.
        /// </summary>
        static readonly Color LineOff = new Color(0.5f, 0.45f, 0.38f, 1f);

        /// <summary>
        /// Display font, found once by name among the loaded fonts. If none matches it stays null
        /// and Make falls back to the body font.
        /// </summary>
        Font font;
        /// <summary>
        /// Screen scale against a 1920 by 1080 reference. Styles sets it to the smaller of the
        /// width and height ratios, and every pixel size here is multiplied by it. Example: at 2560
        /// by 1440 it is 1.333; at 1920 by 1200 it is min(1, 1.111) = 1.
        /// </summary>
        float s = 1f;
        /// <summary>
        /// OnGUI sets it to s on the shaped layout, or to a value taken from the art when a full
        /// illustration is drawn. DrawWeapon multiplies all shape coordinates by it.
        /// </summary>
        float ls = 1f; // scale of the star layout on the race art
        /// <summary>
        /// Styles builds these before the first drawing pass and rebuilds them only when s changes.
        /// </summary>
        GUIStyle sTitle, sText, sSmall, sTip, sButton, sTree, sNode, sTier;
        /// <summary>
        /// One-pixel solid textures made once by Solid. DrawTexture stretches them to any
        /// rectangle.
        /// </summary>
        Texture2D panel, bar, barFill, tipBg, column, lodgeBackdrop;
        /// <summary>
        /// Backgrounds for the hovered button and for the translucent plates under the bottom-row
        /// buttons and the legend.
        /// </summary>
        Texture2D buttonHover, talentPlate, talentPlateHover;
        GUIStyle sTalentSummaryButton;
        /// <summary>
        /// The talent under the mouse in this pass. OnGUI clears it at the start, and DrawStar,
        /// DrawNode, the portrait page and the lodge cards set it while drawing; the last one to
        /// set it wins. It drives the tooltip and the click on release.
        /// </summary>
        Node hovered;
        /// <summary>
        /// resetConfirmUntil is the unscaled time up to which a second click on Reset confirms.
        /// Both fields are zeroed each time the screen opens.
        /// </summary>
        float resetConfirmUntil, vegvisirCheck;
        bool nearVegvisir;

        static bool openRequested; // set by RequestOpen, handled in the next Update

        /// <summary>
        /// Only sets the flag. The next Update opens the screen under the same checks as the menu
        /// key.
        /// </summary>
        internal static void RequestOpen() { openRequested = true; }

        /// <summary>
        /// Zoom of the tree view, kept between 1 and 3 by the scroll handler. It is static, and
        /// ResetView returns it to 1 on every open.
        /// </summary>
        static float viewZoom = 1f;
        /// <summary>
        /// Frame of the last Escape the talent screen handled. It starts at -10 so the pause-menu
        /// prefix lets Menu.Update run from the first frame.
        /// </summary>
        static int escFrame = -10;

        /// <summary>Whilst the talents are open, Escape only closes them, never the pause
        /// menu. Frame-checked, so this never lingers after they close.</summary>
        [HarmonyPatch(typeof(Menu), "Update")]
        static class NoPauseMenu
        {
            /// <summary>
            /// Returning false skips Menu.Update. It is skipped while the screen is open, and also
            /// on the frame Escape closed it and the frame after, because the difference must
            /// exceed 1. Example: Escape handled on frame 500 skips Menu.Update on frames 500 and
            /// 501; it runs again on 502.
            /// </summary>
            static bool Prefix() => !Open && Time.frameCount - escFrame > 1;
        }
        /// <summary>
        /// Screen offset of the zoomed picture. ClampView keeps each axis between Screen size × (1
        /// − zoom) and 0, so no empty edge is ever shown.
        /// </summary>
        static Vector2 viewPan;
        /// <summary>
        /// Mouse position and pan captured when the press starts. A drag then sets the pan from
        /// this snapshot plus the total movement, so small per-event rounding never adds up.
        /// </summary>
        static Vector2 pressAt, panAtPress;
        /// <summary>
        /// pressing marks a left press that began on this screen. dragMoved is set once the pointer
        /// moves more than 6 pixels. pressPortrait records whether the press began over the
        /// portrait.
        /// </summary>
        static bool pressing, dragMoved, pressPortrait;
        /// <summary>
        /// The star under the mouse when the press began. A release learns only if it is still over
        /// this same star.
        /// </summary>
        static Node pressNode;
        /// <summary>
        /// Page toggles and filters. showProfession and showPortrait replace the tree view;
        /// showSummary opens the talent list; monstrumOnly filters the lodge cards; portraitHovered
        /// is reset each pass like hovered.
        /// </summary>
        bool showSummary, showProfession, showPortrait, monstrumOnly, portraitHovered;
        static string previewRace; // talents of another race, shown read-only
        /// <summary>
        /// Scroll position shared by the profession page and the lodge page. It is reset to zero
        /// whenever either page is toggled or the lodge filter changes.
        /// </summary>
        Vector2 professionScroll;

        /// <summary>Talents costing under 3 points: drawn at this share of the normal size.</summary>
        const float SmallTalent = 0.8f;
        /// <summary>
        /// Height of the top bar at the reference scale. It also sets the row spacing on the
        /// portrait page and the top of the area the race art may cover.
        /// </summary>
        const float Header = 84f;

        /// <summary>
        /// Races that own a tree in slots 0 to 2, each listed once, in the order their first tree
        /// appears in Talents.Trees. Slot 3 trees are left out.
        /// </summary>
        static List<string> RaceOrder() =>
            Talents.Trees.Where(t => t.Race != null && t.Slot < 3)
                .Select(t => t.Race).Distinct().ToList();

        /// <summary>
        /// One race's main trees (slots 0 to 2) in slot order, for the read-only preview.
        /// </summary>
        static List<TreeDef> PreviewTrees(string race) =>
            Talents.Trees.Where(t => t.Race == race && t.Slot < 3)
                .OrderBy(t => t.Slot).ToList();

        /// <summary>
        /// Null gives "Your trees". Otherwise it is the first line of the race summary, or, with no
        /// summary, the id with its first letter raised. Example: "wildwood" with no summary gives
        /// "Wildwood".
        /// </summary>
        static string RaceName(string race) =>
            race == null ? "Your trees"
                : RacesBridge.Summary(race)?.Split('\n')[0]
                  ?? (char.ToUpperInvariant(race[0]) + race.Substring(1));

        /// <summary>Steps the preview through the races, back to your own at the ends.</summary>
        static void StepPreview(int dir)
        {
            // Races that have trees, used to build the cycle the arrows step through.
            var order = RaceOrder();
            var own = Progress.RaceId;
            // The cycle puts the player's own race first and then every other race in RaceOrder's
            // order. If the own race id is null, that null entry stands for "your trees".
            var cycle = new List<string> { own };
            cycle.AddRange(order.Where(r => r != own));
            // A null preview means the player's own race, so the search uses own in its place. An
            // index not found falls back to the start.
            var i = cycle.IndexOf(previewRace ?? own);
            if (i < 0) i = 0;
            // Adding Count before the modulo keeps the index non-negative when stepping back.
            // Example: own race a, cycle [a, b, c], no preview, dir −1: (0 − 1 + 3) % 3 = 2, so c
            // is previewed; stepping +1 from c wraps to index 0, own race.
            var next = cycle[(i + dir + cycle.Count) % cycle.Count];
            // Landing on the own race clears the preview rather than storing the id, so every
            // other check can test for null.
            previewRace = (next == own) ? null : next;
        }

        /// <summary>Not while typing or while another game window is up.</summary>
        static bool CanOpen()
        {
            // All window checks are wrapped together: if any of these calls throws, the exception
            // is swallowed and the screen is allowed to open.
            try
            {
                if (Chat.instance != null && Chat.instance.HasFocus()) return false;   // typing a message
                if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible() ||
                    Minimap.IsOpen()) return false;
                if (InventoryGui.IsVisible() || StoreGui.IsVisible()) return false;
            }
            catch { }
            // Reached when no window is up, or when a check threw.
            return true;
        }

        internal void Update()
        {
            // May be null, for example before a world is loaded. The checks below guard each use.
            var p = Player.m_localPlayer;
            // Both compatibility ticks run every frame whether or not the screen is open.
            EpicMMOCompat.Tick(p);
            PovCompat.Tick(p);
            // The top bar's button sets this flag during the GUI pass. Update handles it here,
            // outside the GUI pass: it closes the screen first and then asks PovCompat to open its
            // own tree.
            if (povRequested)
            {
                povRequested = false;
                Close();
                // If the other tree cannot be opened this way, the player gets a centred hint to
                // use that tree's own key.
                if (!PovCompat.OpenTree() && p != null)
                    p.Message(MessageHud.MessageType.Center,
                        "Open the Path of Valheiman tree with its own key (P by default).");
            }

            if (openRequested)
            {
                openRequested = false;
                // The request is dropped, not retried, when the screen is already open, there is
                // no player, or CanOpen refuses.
                // The request comes from a button on the inventory screen, which is shut first, so that
                // CanOpen does not refuse for it.
                if (!Open && p != null) InventoryGui.instance?.Hide();
                // Repeats CanOpen on top of the checks before it; CanOpen also refuses while chat,
                // a console, text input, the menu, the map or the store is up.
                if (!Open && p != null && CanOpen())
                {
                    // For the wildwood race the Hunting Lodge tree is rebuilt before the first
                    // draw, so the lodge page and its button start current.
                    if (Progress.RaceId == "wildwood") Professions.BuildLodge();
                    // Every open starts at 100% zoom with no pan and no press in progress, on the
                    // trees rather than the portrait page, with no pending reset confirmation.
                    Open = true; ResetView(); showPortrait = false;
                    resetConfirmUntil = 0f; vegvisirCheck = 0f;
                }
            }

            // Open/close on the frame the key is pressed.
            if (Open && (p == null || p.IsDead() || ZInput.GetKeyDown(KeyCode.Escape)))
            {
                // Escape first leaves the portrait page, then closes the talents
                if (showPortrait && p != null && !p.IsDead()) showPortrait = false;
                else Close();
                // Stored even when this Escape only left the portrait page. That way the
                // pause-menu prefix swallows this same key press and the one frame after it, even
                // though Open may already be false.
                escFrame = Time.frameCount;
            }
            else if (Plugin.MenuKey.Value.IsDown() && p != null)
            {
                // The menu key toggles the screen. This branch runs only when the Escape branch
                // above did not, and only with a player present.
                if (Open) Close();
                else if (CanOpen())
                {
                    // Same opening steps as the request path above.
                    if (Progress.RaceId == "wildwood") Professions.BuildLodge();
                    Open = true; ResetView(); showPortrait = false;
                    resetConfirmUntil = 0f; vegvisirCheck = 0f;
                }
            }

            // The click-catching canvas is made lazily on the first open and kept for later opens.
            if (Open && blocker == null) blocker = CreateBlocker();
            // Activated or deactivated only when its state differs from Open, so Unity is not
            // called every frame.
            if (blocker != null && blocker.activeSelf != Open) blocker.SetActive(Open);
        }

        /// <summary>
        /// Also drops a press in progress, so a drag started before closing cannot continue after
        /// reopening.
        /// </summary>
        static void ResetView() { viewZoom = 1f; viewPan = Vector2.zero; pressing = false; }

        /// <summary>Keeps the picture on screen: at zoom the world is bigger than the window,
        /// so the pan is limited to exactly the overshoot. At 100% that is zero.</summary>
        static void ClampView()
        {
            // Example: at zoom 2 on a 1920-pixel-wide screen the pan may range from −1920 to 0; at
            // zoom 1 both bounds are 0, so the picture cannot move.
            viewPan.x = Mathf.Clamp(viewPan.x, Screen.width * (1f - viewZoom), 0f);
            viewPan.y = Mathf.Clamp(viewPan.y, Screen.height * (1f - viewZoom), 0f);
        }

        static void Close()
        {
            // Warns only when the screen was actually open and planned points are still pending.
            // Nothing is applied or discarded here.
            if (Open && Progress.PendingCount > 0)
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                    Progress.PendingCount + " talent point"
                    + (Progress.PendingCount == 1 ? " is" : "s are")
                    + " not applied yet: open the talents (" + Plugin.MenuKey.Value
                    + ") and press Apply");
            // The preview is cleared so the next open shows the player's own trees.
            Open = false;
            previewRace = null;
        }

        static GameObject CreateBlocker()
        {
            // One root object with a screen-space overlay canvas, built once and reused.
            var root = new GameObject("EST_TalentScreenBlocker");
            // Kept across scene loads, because the static reference is made only once.
            UnityEngine.Object.DontDestroyOnLoad(root);
            var canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order puts this canvas above overlay canvases with lower orders, so
            // its catcher sits on top of them.
            canvas.sortingOrder = 30000;
            // Without a raycaster the canvas's image would not take part in UI raycasts and clicks
            // would pass through to the game's UI.
            root.AddComponent<GraphicRaycaster>();

            var catcher = new GameObject("Catcher");
            var image = catcher.AddComponent<Image>();
            catcher.transform.SetParent(root.transform, false);
            // Fully transparent but still a raycast target: it catches clicks without drawing
            // anything.
            image.color = new Color(0, 0, 0, 0f);
            image.raycastTarget = true;
            var rt = image.rectTransform;
            // Stretched anchors with zero offsets make the catcher fill the whole canvas at any
            // resolution.
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;

            // Starts hidden; Update turns it on while the screen is open.
            root.SetActive(false);
            return root;
        }

        static Texture2D Solid(Color c)
        {
            // A 1-by-1 texture that DrawTexture stretches to any rectangle. HideAndDontSave keeps
            // it out of the scene hierarchy and out of saving.
            var t = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
            t.SetPixel(0, 0, c); t.Apply();
            return t;
        }

        void Styles()
        {
            // Rebuilt only when the screen scale changes.
            float scale = Mathf.Min(Screen.width / 1920f, Screen.height / 1080f);
            // sTitle being null marks styles that were never built. After that, styles are rebuilt
            // only when the scale has changed.
            if (sTitle != null && Mathf.Approximately(scale, s)) return;
            s = scale;

            // Searched only while no font is held. The bold variant's name is preferred; any font
            // with the base name is the fallback.
            if (font == null)
                font = Resources.FindObjectsOfTypeAll<Font>()
                           .FirstOrDefault(f => f != null && f.name.StartsWith("AveriaSerifLibre-Bold"))
                    ?? Resources.FindObjectsOfTypeAll<Font>()
                           .FirstOrDefault(f => f != null && f.name.StartsWith("AveriaSerifLibre"));

            // The textures do not depend on scale, so they are built once, not on every rescale.
            if (panel == null)
            {
                panel = Solid(new Color(0.07f, 0.055f, 0.04f, 0.93f));
                lodgeBackdrop = Solid(new Color32(23, 21, 18, 255));
                column = Solid(new Color32(37, 33, 28, 255));
                bar = Solid(new Color32(51, 45, 37, 255));
                barFill = Solid(Gold);
                tipBg = Solid(new Color32(30, 26, 22, 255));
                buttonHover = Solid(new Color32(69, 59, 45, 255));
                talentPlate = Solid(new Color32(39, 33, 26, 170));
                talentPlateHover = Solid(new Color32(69, 59, 45, 218));
            }

            // Body text uses the skin's label font, or the skin default when the label has none.
            var bodyFont = GUI.skin.label.font ?? GUI.skin.font;
            // Makes a label style with its size scaled and never below 9. Example: sSmall's 15 at
            // s = 0.5 is 7.5, rounded to 8 and raised to 9.
            GUIStyle Make(int size, FontStyle fs, TextAnchor a, Color c, bool display) =>
                new GUIStyle(GUI.skin.label)
                {
                    font = display && font != null ? font : bodyFont,
                    fontSize = Mathf.Max(9, Mathf.RoundToInt(size * s)),
                    fontStyle = fs, alignment = a, wordWrap = true, richText = true,
                    normal = { textColor = c }
                };

            sTitle = Make(30, FontStyle.Bold, TextAnchor.MiddleLeft, Ink, true);
            sText = Make(19, FontStyle.Normal, TextAnchor.MiddleLeft, Ink, false);
            sSmall = Make(15, FontStyle.Normal, TextAnchor.MiddleLeft, Muted, false);
            sTree = Make(24, FontStyle.Bold, TextAnchor.UpperCenter, Ink, true);
            sNode = Make(14, FontStyle.Normal, TextAnchor.UpperCenter, Ink, false);
            sTier = Make(14, FontStyle.Normal, TextAnchor.MiddleCenter, Muted, false);
            sTip = Make(17, FontStyle.Normal, TextAnchor.UpperLeft, Ink, false);
            // Inner padding of the tooltip box, scaled like the text.
            sTip.padding = new RectOffset(Mathf.RoundToInt(14f * s), Mathf.RoundToInt(14f * s),
                Mathf.RoundToInt(10f * s), Mathf.RoundToInt(10f * s));

            // Built on the skin button so clicking works as usual; the textures below replace its
            // look.
            sButton = new GUIStyle(GUI.skin.button)
            { font = bodyFont, fontSize = Mathf.Max(9, Mathf.RoundToInt(17f * s)), richText = true };
            // A zero border makes the flat 1-pixel background stretch over the whole button
            // without nine-slicing.
            sButton.border = new RectOffset();
            sButton.normal.background = bar;
            sButton.hover.background = sButton.focused.background = sButton.active.background = buttonHover;
            sButton.normal.textColor = sButton.hover.textColor
                = sButton.focused.textColor = sButton.active.textColor = Ink;
            // A copy of the button style with translucent plates, for the bottom-row buttons that
            // sit over art.
            sTalentSummaryButton = new GUIStyle(sButton);
            sTalentSummaryButton.normal.background = talentPlate;
            sTalentSummaryButton.hover.background = talentPlateHover;
            sTalentSummaryButton.focused.background = sTalentSummaryButton.active.background = talentPlateHover;
        }

        internal void OnGUI()
        {
            // Nothing is drawn, not even the HUD strip, until there is a local player and progress
            // has loaded.
            if (Player.m_localPlayer == null || !Progress.Loaded) return;
            // Must run before any drawing: every helper reads the styles and textures it builds.
            Styles();
            // A lower depth draws this GUI over GUI of other scripts with higher depth values. The
            // matrix starts each pass untransformed; zoom sets it below and this pass resets it
            // before the screen-fixed parts.
            GUI.depth = -1000;
            GUI.matrix = Matrix4x4.identity;

            // With the screen closed, only the HUD strip is drawn and no mouse events are handled.
            if (!Open)
            {
                DrawHud();
                return;
            }

            // Zoom: the trees, stars and their labels are drawn through one transform so
            // they scale together. Tooltips, the legend and the bars stay screen-sized.
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), panel);
            // Hover is rebuilt from scratch each pass. The draw calls below set it again and the
            // tooltip and click code at the end read it.
            hovered = null;
            portraitHovered = false;
            var mouse = Event.current.mousePosition;
            // A preview always shows the trees, never the profession or portrait pages.
            if (previewRace != null) { showProfession = false; showPortrait = false; }
            // A preview shows that race's main trees; otherwise the active trees, copied into a
            // list.
            var trees = previewRace != null ? PreviewTrees(previewRace)
                                            : Talents.ActiveTrees.ToList();

            // The portrait page replaces the whole view. It returns before the click handling
            // below, so only its own buttons take input and no zoom applies.
            if (showPortrait && previewRace == null)
            {
                DrawXpFooter();
                DrawPortraitPanel(trees, mouse);
                return;
            }

            // When a slot-2 tree exists, the centre sits at 40% of the height instead of 52%.
            bool growsUp = trees.Any(t => t.Slot == 2);
            // Radius of the portrait disc that the arms start from.
            float R0 = 80f * s;
            var center = new Vector2(Screen.width / 2f,
                Screen.height * (growsUp ? 0.4f : 0.52f));
            // Room for a side arm: half the width less a 30-pixel margin. Example at 1920 by 1080
            // with s = 1: 930.
            float availRight = Screen.width / 2f - 30f * s;
            // Room between the centre and 24 scaled pixels from the bottom, used for the slot-2
            // arm that DrawArm draws at 90°. Example at 1080 height: 1080 − 24 − 432 = 624.
            float availUp = Screen.height - 24f * s - center.y;

            // A race can lay its trees out on its own artwork (WeaponShape); without
            // one, the plain star arms below are drawn.
            var upper = trees.FirstOrDefault(t => t.Slot == 2);
            // Stays null when the slot-2 tree has no race or no shape is registered for it; the
            // plain arms are then drawn.
            WeaponShape shape = null;
            if (upper?.Race != null)
                WeaponShapes.ByRace.TryGetValue(upper.Race, out shape);
            // The support tree is found by its fixed id. The profession tree is any slot-3 tree
            // other than that one.
            var support = trees.FirstOrDefault(t => t.Id == "hearthfolk.support");
            var professionTree = trees.FirstOrDefault(t => t.Slot == 3 && t != support);
            // The profession page cannot stay open once no profession tree is shown, for example
            // after switching races.
            if (professionTree == null) showProfession = false;

            // Zoom and pan apply only outside the profession page.
            var rawMouse = mouse;
            // No zoom transform and no pan or zoom input on the profession page.
            bool allowView = professionTree == null || !showProfession;
            // A small margin above 1 so float residue from zooming back out does not leave a
            // transform that changes nothing.
            if (allowView && viewZoom > 1.001f)
            {
                // Scale first, then translate, so a world point w is drawn at pan + w × zoom.
                GUI.matrix = Matrix4x4.TRS(new Vector3(viewPan.x, viewPan.y, 0),
                                           Quaternion.identity,
                                           new Vector3(viewZoom, viewZoom, 1));
                // The inverse of that transform, so the hit tests inside the trees use world
                // coordinates. Example: pan (−200, −100), zoom 2, screen mouse (600, 400) gives
                // world (400, 250).
                mouse = (mouse - viewPan) / viewZoom;
            }

            // The race sky is drawn inside the zoom transform, so it scales and pans with the
            // stars on it.
            if (shape != null)
            {
                // The stars are placed in proportion to the screen, so the artwork
                // behind them is too.
                if (professionTree == null || !showProfession)
                    DrawSky(upper.Race,
                        new Vector2(Screen.width * shape.CenterX, Screen.height * shape.CenterY),
                        shape);
            }

            if (professionTree != null && showProfession)
            {
                // The profession page gets the world mouse, which here equals the screen mouse
                // because no zoom is applied.
                DrawProfession(professionTree, mouse);
                // The legend is drawn on profession pages except the lodge, whose page has its own
                // full backdrop.
                if (professionTree != Professions.Lodge) DrawLegend(trees);
            }
            else if (shape != null)
            {
                // The tree centre on the race art comes from the shape's fractions of the screen.
                center = new Vector2(Screen.width * shape.CenterX, Screen.height * shape.CenterY);
                // By default the star layout scales like the rest of the screen.
                ls = s;
                Backgrounds.Style bgStyle;
                var bg = Backgrounds.Get(upper.Race, out bgStyle);
                // Only a full illustration moves the centre and rescales the layout; other
                // background styles keep the shape's centre.
                if (bg != null && bgStyle == Backgrounds.Style.Illustration)
                {
                    // The stars follow the painting: its anchor becomes the tree centre
                    // and the star layout scales with the drawn art.
                    var anchor = Backgrounds.IllustrationAnchor(upper.Race);
                    var rect = IllustrationRect(bg, upper.Race, center);
                    // The illustration's anchor point, given as a fraction of the art, becomes the
                    // tree centre on screen.
                    center = new Vector2(rect.x + anchor.x * rect.width, rect.y + anchor.y * rect.height);
                    // Drawn art pixels per texture pixel, divided by IllustrationScale1080, so the
                    // star coordinates stretch with the painting rather than with s.
                    ls = (rect.width / bg.width) / IllustrationScale1080;
                    // The art rectangle is stamped with this frame. DrawHearthsong and
                    // DrawArtBranches place stars on it only when the stamp matches the current
                    // frame.
                    artRect = rect; artRectFrame = Time.frameCount;
                }
                DrawWeapon(shape, trees, center, R0, mouse);
                // These extra branches are drawn on the art from their own spot list. DrawWeapon
                // leaves the same talents out of its starters so they are not drawn twice.
                if (upper.Race == "frostborn")
                    DrawArtBranches(FrostString.Spots, mouse);
            }
            else
            {
                foreach (var t in trees)
                {
                    // Slot 0 points left (180°), slot 1 right (0°), any other slot 90°, with the
                    // room found above for that direction.
                    float deg = t.Slot == 0 ? 180f
                              : t.Slot == 1 ? 0f
                              : 90f;
                    float avail = t.Slot == 2 ? availUp : availRight;
                    DrawArm(t, center, deg, avail, R0, mouse);
                }
            }

            // The portrait is hidden on the profession page; its name label is drawn only with the
            // plain arms.
            if (!showProfession) DrawPortrait(center, R0, mouse, shape == null);
            // The support tree draws whenever it exists, also over the profession page; it decides
            // for itself whether the art is usable.
            if (support != null) DrawHearthsong(support, mouse);

            GUI.matrix = Matrix4x4.identity;
            mouse = rawMouse; // the bar and footer are screen-fixed even at zoom
            if (shape != null)
            {
                // Drawn after the matrix reset so the legend keeps its screen size at any zoom.
                if (professionTree == null || !showProfession) DrawLegend(trees);
            }

            // Drawn after the trees so the bar covers anything zoomed under it.
            DrawTopBar();

            // The profession page button; the Hunting Lodge's pulses gold while a
            // mastery is ready.
            if (professionTree != null)
            {
                bool lodge = professionTree == Professions.Lodge;
                // Counts lodge masteries that WhyNot allows right now. For other profession trees
                // the count is not needed and stays 0.
                int lodgeReady = lodge
                    ? professionTree.Nodes.Count(n =>
                        Progress.WhyNot(n) == null)
                    : 0;
                // Example: a lodge with 2 ready masteries reads "2 ready", with none "trophies";
                // any other profession reads its spent points, such as "4 pts".
                string label = lodge
                    ? (lodgeReady > 0 ? lodgeReady + " ready" : "trophies")
                    : Progress.PointsIn(professionTree) + " pts";
                // The button is narrower on the page itself, where it reads as a back button.
                var profRect = new Rect(24f * s, 98f * s,
                    (showProfession ? 220f : 300f) * s, 40f * s);
                var profStyle = new GUIStyle(sButton);
                profStyle.fontSize = Mathf.RoundToInt(20f * s);
                profStyle.fontStyle = FontStyle.Bold;
                bool clicked;
                // A gold frame behind the lodge button. Its alpha swings between 0.10 and 0.60
                // while a mastery is ready and stays at 0.18 otherwise.
                if (lodge && !showProfession)
                {
                    profStyle.normal.textColor = profStyle.hover.textColor = Gold;
                    float lodgePulse = lodgeReady > 0
                        ? .35f + .25f * Mathf.Sin(Time.unscaledTime * 3f)
                        : .18f;
                    GUI.color = new Color(Gold.r, Gold.g, Gold.b, lodgePulse);
                    GUI.DrawTexture(new Rect(profRect.x - 4f, profRect.y - 4f,
                        profRect.width + 8f, profRect.height + 8f), Icons.White);
                    GUI.color = Color.white;
                }
                clicked = GUI.Button(profRect,
                    showProfession ? "◂  Back to your trees"
                                   : professionTree.Name + "  ▸  (" + label + ")",
                    profStyle);
                if (lodge && !showProfession)
                {
                    // The arrow beside the button bobs sideways: its offset 8·s·(1 + sin) runs
                    // from 0 to 16 scaled pixels, faster while something is ready.
                    float hintPhase = Time.unscaledTime * (lodgeReady > 0 ? 5f : 3f);
                    float lodgePulse = .35f + .65f*Mathf.Abs(Mathf.Sin(hintPhase));
                    var hint = new Rect(profRect.xMax + 10f*s + 8f*s*(1f + Mathf.Sin(hintPhase)),
                        profRect.y - 6f*s,
                        60f*s, profRect.height + 12f*s);
                    var hintStyle = new GUIStyle(sTitle);
                    hintStyle.fontSize = Mathf.RoundToInt(38f*s);
                    hintStyle.alignment = TextAnchor.MiddleCenter;
                    hintStyle.normal.textColor = new Color(Gold.r, Gold.g, Gold.b, lodgePulse);
                    // The glow and arrow share one alpha, which swings between 0.35 and 1.
                    GlowAt(hint.center, 70f*s, new Color(Gold.r, Gold.g, Gold.b, .25f*lodgePulse));
                    GUI.Label(hint, "◀", hintStyle);
                    // An invisible button over the arrow counts as a click on the lodge button
                    // itself.
                    if (GUI.Button(hint, GUIContent.none, GUIStyle.none)) clicked = true;
                }
                if (clicked)
                {
                    // Each click toggles the page, clears the monstrum filter and scrolls back to
                    // the top.
                    showProfession = !showProfession;
                    monstrumOnly = false; // the page opens on all creatures
                    professionScroll = Vector2.zero;
                    // Opening the lodge page rebuilds the lodge tree first, so newly carried
                    // trophies show.
                    if (showProfession && lodge) Professions.BuildLodge();
                }
            }

            // Screen-fixed overlays come after the trees so they sit on top. The tooltip comes
            // last so it covers them all.
            DrawXpFooter();
            DrawApplyBar(mouse);
            // The summary panel may clear hover and consume the press, so it has to run before the
            // tooltip and click handling below.
            DrawSummaryPanel();
            DrawHelpPanel();
            DrawWebsiteButton();

            // Hover was found in world coordinates, but the tooltip is placed at the screen mouse,
            // because the matrix is back to identity.
            if (hovered != null)
                Tooltip(NodeTip(hovered), mouse);
            else if (portraitHovered)
                Tooltip(PortraitTip(trees), mouse);

            // Clicks: a press that moves more than a few pixels is a pan, otherwise it
            // is a spend. The event is consumed so nothing world-side sees it.
            var e = Event.current;
            // A left press records where it began, the pan and what was under it. Consuming the
            // event keeps the game from seeing the click.
            if (e.type == EventType.MouseDown && e.button == 0)
            {
                pressing = true; dragMoved = false;
                pressAt = rawMouse; panAtPress = viewPan;
                pressNode = hovered; pressPortrait = portraitHovered;
                e.Use();
            }
            else if (e.type == EventType.MouseDrag && e.button == 0 && pressing)
            {
                // 36 is 6 squared, compared with the squared distance to avoid a square root.
                // Example: a move of (4, 4) gives 32 and stays a click; (5, 4) gives 41 and
                // becomes a drag.
                if (!dragMoved && (rawMouse - pressAt).sqrMagnitude > 36f) dragMoved = true;
                // Drags are consumed everywhere but only pan where the view may move.
                if (dragMoved && allowView)
                {
                    // Pan is the snapshot taken at press plus the total pointer movement, then
                    // clamped.
                    viewPan = panAtPress + (rawMouse - pressAt);
                    ClampView();
                }
                e.Use();
            }
            else if (e.type == EventType.MouseUp && e.button == 0 && pressing)
            {
                pressing = false;
                // Only a release without a drag acts. Checks go in order: preview, then portrait,
                // then star.
                if (!dragMoved)
                {
                    // In a preview a click on a star only shows a message; nothing is learned.
                    if (previewRace != null && hovered != null && hovered == pressNode)
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                            "Preview only: you learn the talents of your own race");
                    else if (portraitHovered && pressPortrait)
                        showPortrait = true;
                    else if (hovered != null && hovered == pressNode)
                    {
                        // Learning needs press and release over the same star. WhyNot returns null
                        // when the talent can be learned, or the reason shown to the player.
                        var nope = Progress.WhyNot(hovered);
                        // The sound plays only when Learn reports success.
                        if (nope == null) { if (Progress.Learn(hovered)) Sfx(apply: false);}
                        else Player.m_localPlayer.Message(MessageHud.MessageType.Center, nope);
                    }
                }
                e.Use();
            }
            else if (e.type == EventType.ScrollWheel && allowView)
            {
                // Each scroll step scales the zoom by (1 − delta.y × 0.06), kept between 1 and 3.
                // Example: from zoom 1 with delta.y = −3, 1 × 1.18 = 1.18.
                var next = Mathf.Clamp(viewZoom * (1f - e.delta.y * 0.06f), 1f, 3f);
                // The world point under the cursor is kept still while zooming. Here mouse is the
                // screen position again, so world = (mouse − pan) / zoom, and the new pan puts
                // that world point back under the cursor.
                var world = (mouse - viewPan) / viewZoom; // zoom around the cursor
                viewZoom = next;
                // Example: zoom 1, pan 0, cursor (960, 540), next 1.18: pan becomes (960 − 1132.8,
                // 540 − 637.2) = (−172.8, −97.2), inside the clamp range of −345.6 to 0 in x.
                viewPan = mouse - world * next;
                ClampView();
                e.Use();
            }
        }

        /// <summary>The portrait's own page: a list of talent paths, each with its
        /// starting talents. Picking a starter learns it; Back returns to the trees.</summary>
        void DrawPortraitPanel(List<TreeDef> trees, Vector2 mouse)
        {
            // Only the main trees (slots 0 to 2) are offered as paths; slot-3 trees are not.
            var paths = trees.Where(t => t.Slot < 3).ToList();
            float width = 600f * s;
            // A fixed part of 144 plus one Header-high row per path. Example: three paths give
            // (144 + 252) × s = 396·s.
            float height = (144f + Header * paths.Count) * s;
            var box = new Rect((Screen.width - width) / 2f,
                (Screen.height - height) / 2f, width, height);
            GUI.DrawTexture(box, bar);

            var heading = new GUIStyle(sTree) { alignment = TextAnchor.MiddleCenter };
            var subtle = new GUIStyle(sText) { alignment = TextAnchor.MiddleCenter };
            GUI.Label(new Rect(box.x, box.y + 14f*s, width, 36f*s),
                "Start a talent path", heading);
            GUI.Label(new Rect(box.x, box.y + 52f*s, width, 26f*s),
                Progress.FreePoints + " available  ·  Learn a starting talent, then follow its branch.",
                subtle);

            for (int i = 0; i < paths.Count; i++)
            {
                var t = paths[i];
                // Rows start 88 scaled pixels below the box top and are Header apart.
                float top = box.y + (88f + i * Header) * s;
                GUI.Label(new Rect(box.x + 24f*s, top, width - 48f*s, 24f*s),
                    "<color=#" + Hex(t.Color) + ">" + t.Name + "</color>", sText);
                int k = 0;
                // Each path's starter talents become buttons laid left to right 282 scaled pixels
                // apart, with no wrapping. Two 270-wide buttons fit in the 600-wide box.
                foreach (var start in t.Nodes.Where(n => n.Starter))
                {
                    var r = new Rect(box.x + (24f + k * 282f)*s, top + 27f*s, 270f*s, 36f*s);
                    int rank = Progress.Rank(start);
                    // Example: a started talent at rank 1 of 3 reads "Name  1/3"; an unlearned one
                    // shows only its name.
                    string label = start.Name + (rank > 0 ? "  " + rank + "/" + start.MaxRank : "");
                    bool was = GUI.enabled;
                    // Disabled when WhyNot gives a reason. A disabled GUI.Button returns false, so
                    // Learn cannot run for it. The prior enabled state is restored after.
                    GUI.enabled = was && Progress.WhyNot(start) == null;
                    if (GUI.Button(r, label, sButton) && Progress.Learn(start)) Sfx(apply: false);
                    GUI.enabled = was;
                    // Hover uses the raw screen mouse, because this page returns before any zoom
                    // transform is set.
                    if (r.Contains(mouse)) hovered = start;
                    k++;
                }
            }

            var back = new Rect(box.xMax - 186f*s, box.yMax - 48f*s, 162f*s, 34f*s);
            if (GUI.Button(back, "Back to trees", sButton)) showPortrait = false;
            // Drawn here because OnGUI returns right after this page, before its own tooltip code.
            if (hovered != null) Tooltip(NodeTip(hovered), mouse);
        }

        void DrawArm(TreeDef t, Vector2 center, float angleDeg, float avail, float R0, Vector2 mouse)
        {
            // U points outward along the arm and V across it. Example: 0° gives U = (1, 0), V =
            // (0, 1); 180° gives U = (−1, 0), V = (0, −1).
            float rad = angleDeg * Mathf.Deg2Rad;
            var U = new Vector2(Mathf.Cos(rad), Mathf.Sin(rad));   // outward
            var V = new Vector2(-Mathf.Sin(rad), Mathf.Cos(rad));  // along the arm

            // Only arms whose direction is mostly vertical count; of the angles OnGUI passes, that
            // is the 90° arm.
            bool vertical = Mathf.Abs(U.y) > 0.7f;              // pointing up or down
            // Talents above the portrait are left out here.
            var starters = t.Nodes.Where(n => n.Tier == Tier.Basic && !n.AbovePortrait).ToList();
            var keystone = t.Nodes.Where(n => n.Tier == Tier.Keystone).ToList();
            var caps = t.Nodes.Where(n => n.Tier == Tier.Capstone).ToList();
            // An arm without starters is not drawn at all, not even its keystones or capstones.
            if (starters.Count == 0) return;

            var chainA = starters[0];
            var rest = starters.Skip(1).ToList();
            var chainB = new List<Node>();
            var chainC = new List<Node>();
            // The first starter becomes the trunk; the rest alternate between two chains. Example:
            // five starters give trunk s0, chain B [s1, s3], chain C [s2, s4].
            for (int i = 0; i < rest.Count; i++) (i % 2 == 0 ? chainB : chainC).Add(rest[i]);
            // Depth of the longer chain, which decides how far out the keystone column sits.
            int deep = Mathf.Max(chainB.Count, chainC.Count);
            // Steps along the arm: one for the trunk, one per chain depth, and one each for a
            // keystone and a capstone column. Example: depth 2 with both gives 5; the step below
            // is then min((930 − 80) / 5.35, 150) = 150 at s = 1.
            int gaps = 1 + deep + (keystone.Count > 0 ? 1 : 0) + (caps.Count > 0 ? 1 : 0);

            // Fit the arm into the room it has, so it never reaches the window edge.
            float step = Mathf.Min((avail - R0) / (gaps + 0.35f), 150f * s);
            // Sideways offset of the two chains: fixed on vertical arms, otherwise 62% of a step
            // but at least 64 scaled pixels.
            float lat = vertical ? 95f * s : Mathf.Max(64f * s, step * 0.62f);
            // The trunk sits just under one step out from the portrait rim.
            float u0 = R0 + step * 0.95f;

            // Converts arm coordinates (along, across) to screen positions around the tree centre.
            Vector2 P(float u, float v) => center + U * u + V * v;

            var o = P(u0, 0f);
            // Chain B runs on one side and chain C on the other, one step apart, starting a step
            // past the trunk.
            var pa = chainB.Select((n, j) => P(u0 + step * (j + 1), -lat)).ToList();
            var pb = chainC.Select((n, j) => P(u0 + step * (j + 1), lat)).ToList();

            // The keystone column is one step beyond the deepest chain talent.
            float keyU = u0 + step * (deep + 1);
            // One keystone sits on the arm's axis. With more, the first goes to one side at 60% of
            // the offset and all others to the other side, so a third would overlap the second.
            var pk = keystone.Count == 1
                ? new List<Vector2> { P(keyU, 0f) }
                : keystone.Select((n, j) => P(keyU, (j == 0 ? -1f : 1f) * lat * 0.6f)).ToList();
            // Capstones sit one step past the keystones, or in the keystone column when there are
            // none.
            float capU = keystone.Count > 0 ? keyU + step : keyU;
            var pcap = caps.Select((n, j) => P(capU,
                caps.Count == 1 ? 0f : ((j == 0 ? -1f : 1f) * lat * 0.6f))).ToList();

            var tc = t.Color;
            int k = Progress.PointsIn(t);
            // A link is lit only when its first talent has a rank and, if a second is given, that
            // one has a rank too.
            Color LitTo(Node x, Node y) =>
                Progress.Rank(x) <= 0 || (y != null && Progress.Rank(y) <= 0) ? LineOff : tc;

            // A link lights, in the tree's own colour, only when both of its
            // talents have a point.
            void Connect(Vector2 a, Vector2 b, Color c, float w)
            {
                // Only lit links (colour exactly the tree colour, as LitTo and the point checks
                // return it) get the glow layers.
                if (c == tc) LinkGlow(a, b, c, w);
                Line(a, b, c, w);
            }
            // The spoke from the portrait rim to the trunk lights with the trunk's first rank.
            Connect(P(R0, 0f), o, Progress.Rank(chainA) > 0 ? tc : LineOff, 9f*s);
            if (pa.Count > 0)
                Connect(o, pa[0], LitTo(chainA, chainB[0]), 6f*s);
            if (pb.Count > 0)
                Connect(o, pb[0], LitTo(chainA, chainC[0]), 6f*s);
            // Links thin out along each chain: 5 − i scaled pixels, never below 2.5. Example: i =
            // 1 gives 4, i = 3 gives 2.5.
            for (int i = 1; i < pa.Count; i++)
                Connect(pa[i - 1], pa[i], LitTo(chainB[i - 1], chainB[i]), Mathf.Max(2.5f, 5f - i) * s);
            for (int i = 1; i < pb.Count; i++)
                Connect(pb[i - 1], pb[i], LitTo(chainC[i - 1], chainC[i]), Mathf.Max(2.5f, 5f - i) * s);

            // A chain with no talents joins from the trunk instead of its own end.
            var pEndA = pa.Count > 0 ? pa[pa.Count - 1] : o;
            var pEndB = pb.Count > 0 ? pb[pb.Count - 1] : o;
            // The chain ends feed the keystones, or the capstones directly when there are no
            // keystones.
            var feed = pk.Count > 0 ? pk : pcap;
            Color c5 = k >= 5 ? tc : LineOff;
            Color c10 = k >= 10 ? tc : LineOff;
            // Feeder links light at 5 points in the tree into keystones, or at 10 straight into
            // capstones.
            Color into = pk.Count > 0 ? c5 : c10;
            // With exactly two targets each chain end links to its own. Otherwise both ends link
            // to every target.
            if (feed.Count == 2)
            {
                Connect(pEndA, feed[0], into, 3f*s);
                Connect(pEndB, feed[1], into, 3f*s);
            }
            else
            {
                foreach (var f in feed) { Connect(pEndA, f, into, 3f*s); Connect(pEndB, f, into, 3f*s); }
            }
            if (pk.Count > 0)
            {
                // Every keystone links to every capstone, lit at 10 points.
                foreach (var a in pk) foreach (var b in pcap) Connect(a, b, c10, 3f*s);
            }

            var badgeStyle = new GUIStyle(sTree)
            { alignment = vertical ? TextAnchor.MiddleRight : TextAnchor.UpperCenter };
            badgeStyle.normal.textColor = tc;
            // Example: a slot-0 tree whose Sub is "Offense" with 1 point reads "Offense  ·  1 pt";
            // the slot-2 tree reads "Race" instead of its Sub.
            string badge = (t.Slot == 2 ? "Race" : t.Sub) + "  ·  " + k + " pt" + (k == 1 ? "" : "s");
            if (vertical)
            {
                // On a vertical arm the name and point badge sit to the left of the trunk,
                // right-aligned.
                var badgeR = new Rect(o.x - 70f*s - 300f*s, o.y - 6f*s, 300f*s, 34f*s);
                GUI.Label(badgeR, t.Name, badgeStyle);
                GUI.Label(new Rect(badgeR.x, badgeR.y + 30f*s, badgeR.width, 20f*s), badge,
                    new GUIStyle(sTier) { alignment = TextAnchor.MiddleRight });
            }
            else
            {
                // On a side arm they sit centred above the trunk, clear of the upper chain.
                var badgeR = new Rect(o.x - 160f*s, center.y - lat - 120f*s, 320f*s, 34f*s);
                GUI.Label(badgeR, t.Name, badgeStyle);
                GUI.Label(new Rect(badgeR.x, badgeR.y + 30f*s, badgeR.width, 20f*s), badge, sTier);
            }

            // Names sit beside the stars on arms that point up or down, above or
            // below them otherwise.
            float labelW = vertical ? 150f*s : Mathf.Max(92f*s, step - 8f*s);
            // Every star on the arm shares the tree centre, direction and label width.
            void PlaceNode(Node n, Vector2 c, float size, bool outward = false)
                => DrawNode(n, c, size, center, vertical, labelW, mouse, outward);
            // Base sizes: trunk 68, chain talents 52, keystones 62, capstones 70. DrawNode shrinks
            // talents costing under 3.
            PlaceNode(chainA, o, 68f*s);
            for (int i = 0; i < pa.Count; i++) PlaceNode(chainB[i], pa[i], 52f*s);
            for (int i = 0; i < pb.Count; i++) PlaceNode(chainC[i], pb[i], 52f*s);
            for (int i = 0; i < pk.Count; i++) PlaceNode(keystone[i], pk[i], 62f*s);
            for (int i = 0; i < pcap.Count; i++) PlaceNode(caps[i], pcap[i], 70f*s);
        }

        /// <summary>Length of a polyline, in pixels as drawn.</summary>
        static float PathLength(Vector2[] path)
        {
            // An empty or single-point path has length 0.
            float n = 0;
            for (int i = 1; i < path.Length; i++)
                n += Vector2.Distance(path[i - 1], path[i]);
            return n;
        }

        /// <summary>The point a given distance along a polyline.</summary>
        static Vector2 PointAt(Vector2[] path, float d)
        {
            // Walks the segments, subtracting each length, until the distance falls inside one.
            for (int i = 1; i < path.Length; i++)
            {
                float len = Vector2.Distance(path[i - 1], path[i]);
                // The last segment also takes any remaining distance, clamped to its end, so a
                // distance past the total returns the last point. A zero-length segment returns
                // its start.
                if (d <= len || i == path.Length - 1)
                    return Vector2.Lerp(path[i - 1], path[i],
                        len <= 0f ? 0f : Mathf.Clamp01(d / len));
                d -= len;
            }
            // Reached only when the path has a single point.
            return path[path.Length - 1];
        }

        /// <summary>Basic talents dealt round-robin over the paths, spaced evenly
        /// along each.</summary>
        static List<Vector2> BasicsPositions(Vector2[][] paths, int n)
        {
            var positions = new List<Vector2>();
            // At least one path, so the modulo and division below are safe when the array is
            // empty.
            int rows = Mathf.Max(1, paths.Length);
            for (int i = 0; i < n; i++)
            {
                // Talent i goes to path i mod rows, as the (i / rows)-th talent on it.
                int p = i % rows, k = i / rows;
                // Talents on path p, which is ceil((n − p) / rows). Example: n = 5 over 2 paths
                // gives 3 on path 0 (talents 0, 2, 4) and 2 on path 1 (talents 1, 3).
                int onRow = Mathf.Max(1, (n - p + rows - 1) / rows);
                // Talents are spread from the path start to its end, inclusive. A lone talent sits
                // at the start.
                positions.Add(PointAt(paths[p],
                    onRow == 1 ? 0f : PathLength(paths[p]) * k / (onRow - 1)));
            }
            return positions;
        }

        /// <summary>The weapon talent tree laid out on the weapon itself.</summary>
        void DrawWeapon(WeaponShape sh, List<TreeDef> trees, Vector2 center, float R0, Vector2 mouse)
        {
            // Shape coordinates are offsets from the tree centre, scaled by the layout scale.
            Vector2 P(Vector2 uc) => center + uc * ls;

            // Ornament strokes in each tree's colour, fainter than the talent links.
            for (int slot = 0; slot < 3; slot++)
            {
                // A slot whose tree or ornament is missing is skipped.
                var t = trees.FirstOrDefault(x => x.Slot == slot);
                var st = sh.Trees[slot];
                if (t == null || st?.Deco == null) continue;
                // Each ornament is a polyline drawn segment by segment at 16% alpha.
                foreach (var d in st.Deco)
                    for (int i = 1; i < d.Length; i++)
                        Line(P(d[i - 1]), P(d[i]),
                            new Color(t.Color.r, t.Color.g, t.Color.b, 0.16f), 1.5f*s);
            }

            // Every star position, collected first together with the direction its
            // branch runs, so the names can be placed clear of all of them.
            var stars = new List<KeyValuePair<Node, KeyValuePair<Vector2, float>>>();
            // Direction of each talent's branch at its star, used to choose the side its name goes
            // on.
            var outs = new Dictionary<Node, Vector2>();

            for (int slot = 0; slot < 3; slot++)
            {
                var t = trees.FirstOrDefault(x => x.Slot == slot);
                var st = sh.Trees[slot];
                // Skipped when this race has no tree in the slot or the shape has no layout for
                // it.
                if (t == null || st == null) continue;
                var tc = t.Color;
                int k = Progress.PointsIn(t);

                // Talents above the portrait and those on the frost branches are placed elsewhere,
                // so they are not starters here.
                var starters = t.Nodes.Where(n => n.Tier == Tier.Basic
                    && !n.AbovePortrait && !FrostString.Has(n)).ToList();
                var portraitStarters = t.Nodes.Where(n => n.AbovePortrait).ToList();
                var keystone = t.Nodes.Where(n => n.Tier == Tier.Keystone).ToList();
                var caps = t.Nodes.Where(n => n.Tier == Tier.Capstone).ToList();

                // Talents above the portrait: a short line straight up from its rim.
                foreach (var n in portraitStarters)
                {
                    // A short spoke 62 scaled pixels straight up from the portrait rim. Every such
                    // talent of the tree gets the same spot.
                    var to = center + Vector2.down * (R0 + 62f * s);
                    StarLine(center + Vector2.down * R0,
                        to, Progress.Rank(n) > 0, tc);
                    stars.Add(new(n, new(to, 52f * s)));
                    outs[n] = Vector2.down;
                }

                // SplitBasics gives, per path, the indices of the starters on it. foot keeps each
                // starter's position in shape coordinates.
                var splits = TalentPaths.SplitBasics(st, starters.Count);
                int paths = splits.Length;
                var foot = new Vector2[starters.Count];
                for (int p = 0; p < paths; p++)
                {
                    int onPath = splits[p].Count;
                    float total = PathLength(st.Paths[p]);
                    // Starters are spread evenly along their path including both ends. Example:
                    // three talents on a path 200 long sit at 0, 100 and 200.
                    for (int i = 0; i < onPath; i++)
                        foot[splits[p][i]] = PointAt(st.Paths[p],
                            onPath == 1 ? 0f : total * i / (onPath - 1));
                }

                // A path with a parent hangs from the parent's last talent rather
                // than from the weapon: the line starts at that attach point.
                var endOf = new Dictionary<int, Vector2>();
                // Each path either hangs from a parent path's last talent or starts from the
                // weapon.
                for (int p = 0; p < paths; p++)
                {
                    var idx = splits[p];
                    if (idx.Count == 0) continue;
                    // A missing From array, or one too short for this path, means no parent.
                    int parent = st.From == null || p >= st.From.Length ? -1 : st.From[p];
                    bool hasParent = parent >= 0 && parent < paths && splits[parent].Count > 0;
                    // The line starts at the parent path's last talent. Without a parent, a
                    // detached path starts at its own first talent and draws no lead line; any
                    // other path starts at 82% of its first point, toward the centre.
                    var attach = hasParent ? foot[splits[parent][splits[parent].Count - 1]]
                        : st.Detached ? foot[idx[0]] : st.Paths[p][0] * 0.82f;
                    // The lead line lights when the path's first talent has a rank and, with a
                    // parent, the parent's last talent too.
                    bool lit = Progress.Rank(starters[idx[0]]) > 0
                        && (!hasParent || Progress.Rank(starters[splits[parent][splits[parent].Count - 1]]) > 0);
                    if (hasParent || !st.Detached) StarLine(P(attach), P(foot[idx[0]]), lit, tc);
                    for (int i = 1; i < idx.Count; i++)
                    {
                        // A link along the path lights only when both of its talents have a rank.
                        bool litI = Progress.Rank(starters[idx[i - 1]]) > 0
                            && Progress.Rank(starters[idx[i]]) > 0;
                        StarLine(P(foot[idx[i - 1]]), P(foot[idx[i]]), litI, tc);
                    }
                    // The path's last talent, which keystone lines and child paths can start from.
                    endOf[p] = foot[idx[idx.Count - 1]];

                    for (int i = 0; i < idx.Count; i++)
                    {
                        // The branch direction at each talent runs from its previous neighbour to
                        // its next one. The last talent uses itself as next. A lone talent thus
                        // points from its attach point.
                        var prev = i == 0 ? attach : foot[idx[i - 1]];
                        var next = i < idx.Count - 1 ? foot[idx[i + 1]] : foot[idx[i]];
                        if (i == 0 && idx.Count == 1) next = foot[idx[0]];
                        outs[starters[idx[i]]] = next - prev;
                    }
                }

                // The keys light at 5 points in the tree, the capstones at 10.
                var keyTips = (st.KeyFrom != null
                    ? st.KeyFrom.Where(endOf.ContainsKey).ToList()
                    : Enumerable.Range(0, paths).Where(p => endOf.ContainsKey(p)
                        && !Enumerable.Range(0, paths).Any(q => st.From != null && q < st.From.Length && st.From[q] == p)).ToList())
                    .Select(p => endOf[p]).ToList();
                // keyTips holds the ends of the paths named in KeyFrom, or, with no KeyFrom, the
                // ends of paths no other path hangs from; paths without talents are skipped either
                // way. bridgeKey is set when CapFrom names a path with talents, whose end then
                // links straight to the capstone.
                bool bridgeKey = st.CapFrom >= 0 && endOf.ContainsKey(st.CapFrom);

                // Each keystone takes its position from Keys; keystones beyond that array reuse
                // the last entry.
                var keyPos = keystone.Select((n, i) => st.Keys[Mathf.Min(i, st.Keys.Length - 1)]).ToList();
                // The tips lead to the keystones, or to the first capstone when there are none.
                var capPos = keyPos.Count > 0 ? keyPos : new List<Vector2> { st.CapAt(0) };
                // These lines light at 5 points into keystones, or at 10 into a capstone directly.
                bool filled = k >= (keyPos.Count > 0 ? 5 : 10);
                // With equal counts each tip pairs with one target; otherwise every tip links to
                // every target.
                if (keyTips.Count == capPos.Count)
                    for (int i = 0; i < capPos.Count; i++)
                        StarLine(P(keyTips[i]), P(capPos[i]), filled, tc);
                else
                    foreach (var k0 in keyTips) foreach (var kp in capPos)
                        StarLine(P(k0), P(kp), filled, tc);
                // A bridge replaces the keystone-to-capstone lines. Otherwise, unless NoCapLines
                // is set, each capstone links to the keystones its CapKeys entry lists: later
                // capstones reuse the last entry, and a missing or empty CapKeys means all
                // keystones.
                if (bridgeKey) StarLine(P(endOf[st.CapFrom]), P(st.Cap), k >= 10, tc);
                else if (keyPos.Count > 0 && !st.NoCapLines)
                    for (int i = 0; i < caps.Count; i++)
                        for (int j = 0; j < keyPos.Count; j++)
                            if (st.CapKeys == null || st.CapKeys.Length == 0
                                || st.CapKeys[Mathf.Min(i, st.CapKeys.Length - 1)].Contains(j))
                                StarLine(P(keyPos[j]), P(st.CapAt(i)), k >= 10, tc);

                // A keystone's direction runs from its matching tip; later keystones reuse the
                // last tip.
                for (int i = 0; i < keystone.Count; i++)
                    outs[keystone[i]] = keyPos[i] - (keyTips.Count > 0
                        ? keyTips[Mathf.Min(i, keyTips.Count - 1)] : Vector2.zero);
                // A capstone's direction runs from the bridge end, else from the first keystone,
                // else from the first tip, else from the centre.
                for (int i = 0; i < caps.Count; i++)
                    outs[caps[i]] = st.CapAt(i) - (bridgeKey ? endOf[st.CapFrom]
                        : keyPos.Count > 0 ? keyPos[0] : keyTips.Count > 0 ? keyTips[0] : Vector2.zero);
                // The first starter is drawn larger, at 64 rather than 52.
                for (int i = 0; i < starters.Count; i++)
                    stars.Add(new(starters[i],
                        new(P(foot[i]), (i == 0 ? 64f : 52f) * s)));
                for (int i = 0; i < keystone.Count; i++)
                    stars.Add(new(keystone[i], new(P(keyPos[i]), 60f * s)));
                for (int i = 0; i < caps.Count; i++)
                    stars.Add(new(caps[i], new(P(st.CapAt(i)), 68f * s)));
            }

            // Label boxes for the hover-only names. They try the side the branch
            // bends away to first, then the others; every candidate has to stay on
            // screen and off every star and panel.
            var obstacles = new List<Rect>();
            // Star squares go in first and in the same order as stars, so index i of obstacles is
            // star i.
            foreach (var sc in stars) obstacles.Add(Square(sc.Value.Key, sc.Value.Value));
            // The portrait disc blocks labels too.
            obstacles.Add(Square(center, R0 * 2f));
            obstacles.Add(LegendRect(trees));
            obstacles.Add(new Rect(24f*s, Screen.height - 60f*s, 210f*s, 36f*s)); // summary
            obstacles.Add(new Rect(20f*s, 92f*s, 400f*s, 50f*s));                // portrait
            // Indices into obstacles line up with stars, because the star squares were added first and
            // in the same order. The i != idx test below relies on that to ignore the star's own
            // square.
            for (int idx = 0; idx < stars.Count; idx++)
            {
                var node = stars[idx].Key; var pos = stars[idx].Value.Key;
                float size = stars[idx].Value.Value, half = size / 2f;
                // Only the hovered star runs the label search. The others are drawn with an empty
                // box, which means no name.
                if ((mouse - pos).sqrMagnitude > half * half) { DrawStar(node, pos, size, mouse, default, 0); continue; }
                // With no stored branch direction, the direction from the centre is used.
                var away = outs.TryGetValue(node, out var ov) ? ov : pos - center;
                var perp = new Vector2(-away.y, away.x);
                var side = perp.normalized;
                var along = pos - center;
                float lean = Vector2.Dot(side, along);
                // Side is the direction across the branch, flipped to point away from the centre.
                // When it is nearly perpendicular to the line from the centre (projection under
                // 20%), its vertical sign decides instead.
                if (Mathf.Abs(lean) < 0.2f * along.magnitude) lean = side.y > 0 ? 1 : -1;
                side *= Mathf.Sign(lean);
                // The preferred side as an index: 0 left, 1 right, 2 above, 3 below, taken from
                // the stronger axis of that direction.
                int outSide = Mathf.Abs(side.x) > Mathf.Abs(side.y)
                    ? (side.x < 0 ? 0 : 1) : (side.y < 0 ? 2 : 3);
                // The second try is the opposite side on the same axis, then the remaining two in
                // index order. Example: preferred 2 (above) gives the order 2, 3, 0, 1.
                int neighbour = outSide <= 1 ? (outSide == 0 ? 1 : 0) : (outSide == 2 ? 3 : 2);
                var order = new List<int> { outSide, neighbour };
                for (int i = 0; i < 4; i++) if (!order.Contains(i)) order.Add(i);
                // Distance to the nearest other star, which limits how wide a label above or below
                // may be.
                float closest = float.MaxValue;
                foreach (var o in stars)
                    if (o.Key != node) closest = Mathf.Min(closest, Vector2.Distance(o.Value.Key, pos));
                string nm = PlainName(node);
                float nameW = sNode.CalcSize(new GUIContent(nm)).x;
                var box = default(Rect); int chosen = outSide;
                foreach (int trySide in order)
                {
                    // Side labels may be 140 scaled pixels wide; labels above or below take 95% of
                    // the nearest-star distance, kept between 80 and 140. Neither is wider than
                    // the name itself, plus 3.
                    float bw = Mathf.Min(trySide <= 1 ? 140f*s : Mathf.Clamp(closest * 0.95f, 80f*s, 140f*s), nameW) + 3f*s;
                    float bh = Mathf.Max(20f*s, sNode.CalcHeight(new GUIContent(nm), bw));
                    var tryBox = trySide == 2 ? new Rect(pos.x - bw/2, pos.y - half - 6f*s - bh, bw, bh)
                        : trySide == 1 ? new Rect(pos.x + half + 10f*s, pos.y - bh/2, bw, bh)
                        : trySide == 0 ? new Rect(pos.x - half - 10f*s - bw, pos.y - bh/2, bw, bh)
                        : new Rect(pos.x - bw/2, pos.y + half + 9f*s, bw, bh);
                    // A candidate must stay 10 pixels inside the sides, below the top bar, and 5
                    // pixels above the bottom.
                    bool onScreen = tryBox.xMin >= 10 && tryBox.xMax <= Screen.width - 10f && tryBox.yMin >= 88f * s && tryBox.yMax <= Screen.height - 5f;
                    bool clear = true;
                    for (int i = 0; i < obstacles.Count; i++)
                        if (i != idx && obstacles[i].Overlaps(tryBox)) { clear = false; break; }
                    // The first clear side wins. If none is clear the box stays empty and DrawStar
                    // shows no name.
                    if (onScreen && clear) { box = tryBox; chosen = trySide; break; }
                }
                DrawStar(node, pos, size, mouse, box, chosen);
            }
        }

        /// <summary>
        /// Set by DrawStar when a star is hovered. Links are drawn before stars in the same pass,
        /// so StarLine compares against the star hovered in the previous pass or two.
        /// </summary>
        static Vector2 hoverStar = new Vector2(-9999f, -9999f);
        static int hoverFrame = -10;

        /// <summary>A link between two stars: links touching the hovered star flare, lit
        /// ones breathe with an outer glow, an inner glow and a bright core, unlit ones
        /// stay a faint line.</summary>
        void StarLine(Vector2 a, Vector2 b, bool lit, Color c)
        {
            // A link flares when either end lies within 2 pixels of the hovered star (squared
            // distance under 4), for up to two frames after the hover was recorded.
            if (Time.frameCount - hoverFrame <= 2 && ((a - hoverStar).sqrMagnitude < 4f || (b - hoverStar).sqrMagnitude < 4f)) // the link touches the hovered star
            {
                // Flare pulse between 0 and 1: a wide coloured band and a near-white core.
                float p = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 5f);
                Line(a, b, new Color(c.r, c.g, c.b, 0.22f + 0.3f * p), (7f + 6f * p) * s);
                Line(a, b, new Color(Mathf.Lerp(c.r, 1f, 0.6f), Mathf.Lerp(c.g, 1f, 0.6f), Mathf.Lerp(c.b, 1f, 0.6f), 0.7f + 0.3f * p), 2.4f * s);
                return;
            }
            if (lit)
            {
                // Lit links draw three layers, an outer halo, an inner glow and a bright core, all
                // breathing with the link's pulse.
                float pulse = LinkPulse(a, b);
                Line(a, b, new Color(c.r, c.g, c.b, 0.08f + 0.16f * pulse), (10f + 8f * pulse) * s);
                Line(a, b, new Color(c.r, c.g, c.b, 0.18f + 0.22f * pulse), (5f + 3f * pulse) * s);
                Line(a, b, new Color(Mathf.Lerp(c.r, 1f, 0.5f), Mathf.Lerp(c.g, 1f, 0.5f), Mathf.Lerp(c.b, 1f, 0.5f), 0.8f + 0.2f * pulse), 2f * s);
            }
            else
                Line(a, b, new Color(c.r, c.g, c.b, 0.42f), 1.4f * s);
        }

        /// <summary>The beat of a lit link: a slow wave running outward from the screen
        /// centre.</summary>
        static float LinkPulse(Vector2 a, Vector2 b)
        {
            // The phase lags with distance from the screen centre, so the wave runs outward.
            // Example: a link 500 pixels out lags by 6 radians, about 2.5 seconds at 2.4 radians
            // per second.
            var mid = (a + b) * 0.5f - new Vector2(Screen.width / 2f, Screen.height / 2f);
            return 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 2.4f - mid.magnitude * 0.012f);
        }

        /// <summary>The additive glow around a lit link, alive: a wide gentle halo
        /// and a tighter, brighter inner glow breathing in and out at link-specific
        /// phase, so neighbouring links do not pulse in unison.</summary>
        void LinkGlow(Vector2 a, Vector2 b, Color c, float w)
        {
            // Same pulse as StarLine's lit links. Both layers are widened by the pulse on top of
            // the link width w.
            var pulse = LinkPulse(a, b);
            Line(a, b, new Color(c.r, c.g, c.b, 0.06f + 0.14f * pulse), w + (6f + 8f * pulse) * s);
            Line(a, b, new Color(c.r, c.g, c.b, 0.12f + 0.18f * pulse), w + (2f + 3f * pulse) * s);
        }

        /// <summary>The soft additive falloff around a star or badge.</summary>
        static void GlowAt(Vector2 c, float size, Color col)
        {
            // GUI.color tints the glow texture and is set back to white so later draws are not
            // tinted.
            GUI.color = col;
            GUI.DrawTexture(Square(c, size), Icons.Glow);
            GUI.color = Color.white;
        }

        /// <summary>One star on the sky: a glow and a core in the tree's colour, and the
        /// talent's art once it is hovered or learned.</summary>
        void DrawStar(Node n, Vector2 c, float size, Vector2 mouse, Rect labelBox, int labelSide)
        {
            // Talents costing under 3 are drawn at 80% size.
            if (n.Cost < 3) size *= SmallTalent;
            int rank = Progress.Rank(n);
            bool lit = rank > 0;
            bool maxed = rank >= n.MaxRank;
            bool can = Progress.WhyNot(n) == null;
            bool bigger = n.Tier != Tier.Basic;
            bool capstone = n.Tier == Tier.Capstone;
            // Hover is a circle of half the star's size.
            bool over = (mouse - c).sqrMagnitude <= size * size / 4f;

            // Alive: the tree's colour breathes gently, at per-star phase so a
            // graph does not pulse in unison (the glow sits within 0.85..1.0).
            var col = n.Tree.Color;
            float t = Time.unscaledTime;
            // Breathing factor between 0.85 and 1.0, with a phase taken from the star's position
            // so neighbours do not pulse together.
            float breathe = 0.85f + 0.15f
                * Mathf.Sin(t * 1.7f + c.x * 0.013f + c.y * 0.007f);

            // Visibility is chosen in order: planned talents stay faint, maxed ones full, learned
            // ones between 0.6 and 0.95 by rank, learnable ones pulse between 0.28 and 0.72,
            // locked ones stay dim. Example: rank 1 of 3 gives 0.6 + 0.35 / 3 ≈ 0.72, which the
            // learned floor below raises to 0.85.
            float vis = n.Planned ? (bigger ? 0.28f : 0.12f)
                : maxed ? 1f
                : lit ? 0.6f + 0.35f * rank / n.MaxRank
                : can ? 0.5f + 0.22f * Mathf.Sin(t * 3f)
                : bigger ? 0.38f : 0.3f;
            if (over) vis = Mathf.Max(vis, 0.75f);
            if (lit) vis = Mathf.Max(vis, 0.85f);
            // A preview keeps every real talent at least half visible, since none of them have
            // ranks there.
            if (previewRace != null && !n.Planned) vis = Mathf.Max(vis, 0.55f);

            // colour bloom behind the star + white core glow: the star radiates
            float glow = size * (capstone ? 2.6f : bigger ? 2.2f : 1.7f) * (0.55f + 0.45f * vis);
            // Glow width grows with tier and visibility: ×2.6 for capstones, ×2.2 for other
            // non-basic talents, ×1.7 for basic ones.
            GlowAt(c, glow, new Color(col.r, col.g, col.b, 0.5f * vis * breathe));
            GlowAt(c, glow * 0.42f, new Color(Mathf.Lerp(col.r, 1f, 0.6f),
                Mathf.Lerp(col.g, 1f, 0.6f), Mathf.Lerp(col.b, 1f, 0.6f), 0.85f * vis * breathe));
            Disc(c, size * (bigger ? 0.2f : 0.15f) * (0.7f + 0.5f * vis),
                new Color(col.r, col.g, col.b, Mathf.Clamp01(0.55f + vis)));

            // The talent's icon appears only when hovered or learned, on a dark backing so it
            // reads over the glow.
            if (over || lit)
            {
                // Records the hover for the tooltip and for the link flare in StarLine.
                if (over) { hovered = n; hoverStar = c; hoverFrame = Time.frameCount; }
                GlowAt(c, size * 1.3f, new Color(0, 0, 0, over ? 0.8f : 0.7f));
                // Maxed talents get an extra coloured ring of glow.
                if (maxed) GlowAt(c, size * 1.4f, new Color(col.r, col.g, col.b, 0.4f * breathe));

                Texture2D icon = Icons.ForNode(n);
                GUI.color = Color.white;
                if (icon != null) GUI.DrawTexture(Square(c, size * 0.84f), icon);
            }

            // Rank strokes sit just under the star, only for multi-rank talents that have a rank.
            if (n.MaxRank > 1 && lit)
                RankStrokes(n, rank, new Vector2(c.x, c.y + size * 0.46f), 12f, col);

            // The hover name goes in the box that the label search found; other stars get none.
            if (labelBox.width > 0f)
            {
                // The box found by the label search decides both where the name goes and how it is
                // aligned.
                var nameStyle = new GUIStyle(sNode) { alignment = SideAnchor(labelSide) };
                GUI.Label(labelBox, PlainName(n), nameStyle);
            }
        }

        /// <summary>A star's name as the label search measures it: plain text, with its planned note.</summary>
        static string PlainName(Node n) => n.Name + (n.Planned
            ? (n.NeedsMod != null ? " (needs " + n.NeedsMod + ")" : " (planned)") : "");

        /// <summary>How a name is aligned in a label box on side 0 (left), 1 (right), 2 (above) or 3 (below) of its star.</summary>
        static TextAnchor SideAnchor(int side) => side == 0 ? TextAnchor.MiddleRight
            : side == 1 ? TextAnchor.MiddleLeft
            : side == 2 ? TextAnchor.LowerCenter : TextAnchor.UpperCenter;

        /// <summary>Where the race artwork is drawn, in screen pixels: its top edge
        /// starts just under the top bar, and its own anchor point is kept over the
        /// tree centre.</summary>
        Rect artRect;
        /// <summary>
        /// Frame in which artRect was last set. It starts at −10 so no frame matches before the
        /// first illustration is drawn.
        /// </summary>
        int artRectFrame = -10;

        /// <summary>
        /// Divisor that turns the drawn art scale into the star layout scale in OnGUI and
        /// DrawArtBranches.
        /// </summary>
        static readonly float IllustrationScale1080 = Mathf.Max(1.1483253f, 1.0584484f) * 1.035f;

        Rect IllustrationRect(Texture2D tex, string race, Vector2 center)
        {
            // The area under the top bar that the art is made to cover.
            var safe = new Rect(0, Header * s, Screen.width, Screen.height - Header * s);
            // The larger of the two ratios makes the art cover the whole area, and it is then
            // drawn 3.5% larger than that.
            float scale = Mathf.Max(safe.width / tex.width, safe.height / tex.height) * 1.035f;
            float w = tex.width * scale, h = tex.height * scale;
            // These races' art is composed around the screen centre: fit its height
            // and centre it instead of following the tree centre.
            if (race == "frostborn" || race == "mirewalkers" || race == "hearthfolk")
            {
                // For these races the scale is cut down so the art's height fits the area, and the
                // art is centred horizontally with its top under the bar. Example: a 2000 by 1000
                // texture in a 1920 by 996 area has cover scale 1.031, which is cut to 0.996; it
                // is 1992 wide and starts at x = 960 − 996 = −36.
                scale = Mathf.Min(scale, safe.height / tex.height);
                w = tex.width * scale; h = tex.height * scale;
                return new Rect(safe.center.x - w / 2f, safe.y, w, h);
            }
            // Other full-screen art tracks the tree centre.
            var anchor = Backgrounds.IllustrationAnchor(race);
            // The art follows the tree centre through its anchor but is clamped so its edges never
            // come inside the covered area.
            float x = Mathf.Clamp(center.x - anchor.x * w, safe.xMax - w, safe.xMin);
            float y = Mathf.Clamp(center.y - anchor.y * h, safe.yMax - h, safe.yMin);
            return new Rect(x, y, w, h);
        }

        /// <summary>
        /// Each entry holds x, y, phase and rate for one twinkling star, filled once.
        /// </summary>
        static readonly List<Vector4> twinkles = new List<Vector4>();

        /// <summary>The race wallpaper plus, unless it is a full illustration, a
        /// twinkling starfield behind the stars.</summary>
        void DrawSky(string race, Vector2 center, WeaponShape sh)
        {
            var bg = Backgrounds.Get(race, out var style);
            if (bg != null)
            {
                // A full illustration is drawn under a 58%-opaque veil and gets no starfield: the
                // method returns here.
                if (style == Backgrounds.Style.Illustration)
                {
                    // The art is anchored at a real feature and that feature is kept
                    // over the tree centre, then dimmed under a translucent veil.
                    var safe = new Rect(0, Header * s, Screen.width, Screen.height - Header * s);
                    GUI.DrawTexture(IllustrationRect(bg, race, center), bg);
                    GUI.color = new Color(1f, 1f, 1f, 0.58f);
                    GUI.DrawTexture(safe, lodgeBackdrop);
                    GUI.color = Color.white;
                    return;
                }
                else if (style == Backgrounds.Style.Custom)
                {
                    // One centred image covering the whole screen.
                    float sc = Mathf.Max((float)Screen.width / bg.width,
                                         (float)Screen.height / bg.height);
                    // A custom image is scaled to cover the whole screen and centred.
                    float w = bg.width * sc, h = bg.height * sc;
                    GUI.DrawTexture(new Rect((Screen.width - w) / 2f,
                                             (Screen.height - h) / 2f, w, h), bg);
                }
                else
                {
                    // Otherwise the image is drawn 2400 by 1350 at reference scale, wider than the
                    // 1920 by 1080 screen by 240 on each side and 135 above and below. Adding
                    // those margins to the shape centre puts the image's matching point on the
                    // tree centre.
                    float cx = sh.CenterX * 1920f + 240f;
                    float cy = sh.CenterY * 1080f + 135f;
                    GUI.DrawTexture(new Rect(center.x - cx * s, center.y - cy * s,
                        2400f * s, 1350f * s), bg);
                }
            }
            if (twinkles.Count == 0)
            {
                // A fixed seed gives the same starfield on every run. There are 46 stars: x from 0
                // to 1, y from 0.1 to 1, phase from 0 to 2π, rate from 0.5 to 1.5.
                var rng = new System.Random(7);
                for (int i = 0; i < 46; i++)
                    twinkles.Add(new Vector4((float)rng.NextDouble(),
                        0.1f + 0.9f * (float)rng.NextDouble(),
                        (float)rng.NextDouble() * 6.28f,
                        0.5f + (float)rng.NextDouble())); // x, y, phase, rate
            }
            float t = Time.unscaledTime;
            foreach (var tw in twinkles)
            {
                // The fourth power of the positive half of a sine keeps each star dark most of the
                // time with brief peaks. Stars nearly off are skipped.
                float a = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(t * 0.9f * tw.w + tw.z)), 4f);
                if (a < 0.02f) continue;
                var pos = new Vector2(tw.x * Screen.width, tw.y * Screen.height);
                // Both the halo and the core scale with the star's rate, so faster stars are also
                // bigger.
                Disc(pos, 9f * s * tw.w, new Color(1f, 0.95f, 0.85f, 0.1f * a));
                Disc(pos, 3.2f * s * tw.w, new Color(1f, 0.97f, 0.92f, 0.75f * a));
            }
        }

        void DrawProfession(TreeDef t, Vector2 mouse)
        {
            // The lodge has its own card page; every other profession tree uses the grid below.
            if (t == Professions.Lodge) { DrawLodge(t, mouse); return; }

            bool hunt = t == Professions.Lodge;
            var shown = t.Nodes.Where(n => !hunt || Professions.Discovered(n)).ToList();
            if (hunt) // ready masteries first, the rest in creature order
                shown = shown.OrderByDescending(n =>
                    Progress.Rank(n) < n.MaxRank && Professions.TrophiesHeld(n) > 0).ToList();
            // Talents on the tree that are not shown; a note under the grid counts them.
            int unknown = t.Nodes.Count - shown.Count;

            // Centred rows in a scroll view: five talents per row (six on a trophy page).
            int cols = Mathf.Max(1, Mathf.Min(hunt ? 6 : 5, shown.Count));
            // Rows of up to five talents, at least one column. Example: 7 talents give 5 columns
            // and 2 rows, with 2 talents on the second row.
            int rows = Mathf.CeilToInt(shown.Count / (float)cols);
            float cw = (hunt ? 220f : 250f) * s, ch = (hunt ? 165f : 190f) * s;
            // Star size on this page, also used to place each star and its label within a cell.
            float topPad = (hunt ? 60f : 72f) * s;
            var title = new GUIStyle(sTree) { alignment = TextAnchor.MiddleCenter };
            GUI.Label(new Rect(0, 104f*s, Screen.width, 40f*s),
                "<color=#" + Hex(t.Color) + ">" + t.Name + "</color>", title);
            string sub = hunt
                ? "Sacrifice a creature's trophy to master it: one trophy per rank, four in total. No talent points; kept when you reset your talents."
                : "Points come from your normal pool; nothing here is needed for your other trees.";
            GUI.Label(new Rect(0, 146f*s, Screen.width, 28f*s), sub,
                new GUIStyle(sSmall) { alignment = TextAnchor.MiddleCenter });

            float viewTop = 190f * s, viewBottom = Screen.height - 80f * s;
            var view = new Rect(0, viewTop, Screen.width, viewBottom - viewTop);
            float content = rows * ch + (unknown > 0 ? 40f*s : 0f);
            // The content is never shorter than the view less 2 pixels.
            professionScroll = GUI.BeginScrollView(view, professionScroll,
                new Rect(0, 0, Screen.width - 20, Mathf.Max(content, view.height - 2)));
            // Inside the scroll view the event mouse is in content coordinates. The outer mouse
            // decides whether the pointer is over the view at all.
            var scrollMouse = Event.current.mousePosition;
            bool inView = view.Contains(mouse);
            // The label position comes from the box passed in, so this centre only fills the
            // parameter.
            var center = new Vector2(Screen.width / 2f, view.height / 2f);

            if (shown.Count == 0 && hunt)
                GUI.Label(new Rect(0, 30f*s, Screen.width, 30f*s),
                    "Find a creature's trophy and it appears here.",
                    new GUIStyle(sText) { alignment = TextAnchor.MiddleCenter });

            for (int i = 0; i < shown.Count; i++)
            {
                var n = shown[i];
                int row = i / cols, col = i % cols;
                // The last row may be short; each row is centred on its own count.
                int inRow = Mathf.Min(cols, shown.Count - row * cols);
                float left = (Screen.width - inRow * cw) / 2f;
                var at = new Vector2(left + col * cw + cw / 2f, row * ch + topPad / 2f + 10f*s);
                var label = new Rect(at.x - cw / 2f + 8f*s, at.y + topPad / 2f + 12f*s, cw - 16f*s, 22f*s);
                // Outside the view a far-away mouse is passed, so cards scrolled out of sight
                // cannot be hovered. Names go below the star in the given box.
                DrawNode(n, at, topPad, center, false, cw,
                    inView ? scrollMouse : new Vector2(-9999f, -9999f),
                    labelBox: label, labelSide: 3);
                var why = Progress.WhyNot(n);
                // WhyNot's text "Maxed" shows as Mastered. A learnable talent with Prefabs shows
                // the sacrifice line with the trophies held; any other learnable one shows "Ready
                // to learn"; otherwise the reason is shown in grey.
                string status = why == "Maxed" ? "<color=#8fd07a>Mastered</color>"
                    : why == null && n.Prefabs != null
                        ? "<color=#8fd07a>Sacrifice 1 (you have " + Professions.TrophiesHeld(n) + ")</color>"
                    : why == null ? "<color=#8fd07a>Ready to learn</color>"
                    : "<color=#9e958a>" + why + "</color>";
                GUI.Label(new Rect(label.x, label.yMax, label.width, 36f*s), status,
                    new GUIStyle(sSmall) { alignment = TextAnchor.UpperCenter,
                        fontSize = Mathf.Max(9, Mathf.RoundToInt(13f*s)) });
            }

            // Placed right after the last row, inside the scrolled content.
            if (unknown > 0)
                GUI.Label(new Rect(0, rows * ch + 6f*s, Screen.width, 26f*s),
                    unknown + " more creatures appear here as you find their trophies.",
                    new GUIStyle(sSmall) { alignment = TextAnchor.MiddleCenter });
            GUI.EndScrollView();
        }

        /// <summary>The Hunting Lodge page: one card per creature, grouped by biome, with
        /// its trophy, its ranks, what to bring next and the perks each rank gives.</summary>
        void DrawLodge(TreeDef t, Vector2 mouse)
        {
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), lodgeBackdrop);
            // The filter button appears only when some mastery counts as monstrum. With none, the
            // filter is forced off so the page cannot be left empty.
            int monstrums = t.Nodes.Count(Professions.IsMonstrumMastery);
            if (monstrums == 0) monstrumOnly = false;
            else if (GUI.Button(new Rect(Screen.width - 242f*s, 98f*s, 218f*s, 40f*s),
                monstrumOnly ? "Show all creatures" : "Monstrum (" + monstrums + ")", sButton))
            { monstrumOnly = !monstrumOnly; professionScroll = Vector2.zero; }

            var hex = Hex(Gold);
            var cards = new List<LodgeCard>(t.Nodes.Count);
            foreach (var n in t.Nodes)
            {
                int rk = Progress.Rank(n);
                // With the filter on, other creatures get no card at all, and the counts below
                // only cover the filtered set.
                if (monstrumOnly && !Professions.IsMonstrumMastery(n)) continue;
                bool known = Professions.Discovered(n);
                int held = Professions.TrophiesHeld(n);
                // Ready means not yet maxed and at least one trophy carried.
                bool ready = rk < n.MaxRank && held > 0;
                // Status priority: mastered, then ready with the count carried, then which trophy
                // to bring if its trophy has been found, else a prompt to find it.
                string status = rk >= n.MaxRank ? "Mastered"
                    : ready ? "Sacrifice a trophy · " + held + " carried"
                    : known ? "Bring a " + Professions.TrophyLabel(n)
                    : "Find its trophy";
                var perks = new StringBuilder();
                // Joins perks with line breaks and marks earned ones Active in gold.
                void AddPerk(bool earned, string text)
                {
                    if (perks.Length > 0) perks.Append('\n');
                    if (earned) perks.Append("<color=#" + hex + "><b>Active</b></color>  ");
                    perks.Append(text);
                }
                var passive = Professions.PassiveOf(n);
                // A champion mastery lists only its passive, earned from the first rank. Other
                // masteries list each rank's perk (earned when the rank exceeds its index,
                // otherwise prefixed with its rank number) and then any passive, earned at max
                // rank.
                if (passive != null && passive.Champion)
                    AddPerk(rk > 0, passive.Text);
                else
                {
                    for (int i = 0; i < Professions.Perks.Length; i++)
                        AddPerk(rk > i, (rk > i ? "" : "Rank " + (i + 1) + "  ·  ") + Professions.PerkText(n, i));
                    if (passive != null) AddPerk(rk >= n.MaxRank, passive.Text);
                }
                // Heights stay zero here; the measuring pass below fills them in.
                cards.Add(new LodgeCard { Node = n, Rank = rk, Known = known, Ready = ready,
                    Status = Professions.IsMonstrumMastery(n) ? Professions.TrophyLabel(n) + "\n" + status : status,
                    Perks = perks.ToString(),
                    Name = Professions.LodgeCardName(n) });
            }

            float width = Screen.width, centre = width / 2f;
            var titleStyle = new GUIStyle(sTree)
                { alignment = TextAnchor.MiddleCenter, fontSize = Mathf.RoundToInt(34f*s) };
            GUI.Label(new Rect(260f*s, 92f*s, width - 520f*s, 49f*s),
                monstrumOnly ? "Hunting Lodge · Monstrum" : "Hunting Lodge", titleStyle);
            GUI.Label(new Rect(48f*s, 143f*s, width - 96f*s, 28f*s),
                "One trophy per rank. Masteries use no talent points and survive resets.",
                new GUIStyle(sSmall) { alignment = TextAnchor.MiddleCenter });
            var plate = new Rect(centre - 370f*s, 179f*s, 740f*s, 36f*s);
            GUI.DrawTexture(plate, bar);
            var summary = new GUIStyle(sText)
                { alignment = TextAnchor.MiddleCenter, fontSize = Mathf.RoundToInt(16f*s) };
            // The three totals across the plate, each in an equal third.
            string[] counts = new []
            {
                "Active masteries  <b>" + cards.Count(c => c.Rank > 0) + "</b>",
                "Ready  <color=#" + hex + "><b>" + cards.Count(c => c.Ready) + "</b></color>",
                "Trophies found  <b>" + cards.Count(c => c.Known) + " / " + cards.Count + "</b>"
            };
            for (int i = 0; i < counts.Length; i++)
                GUI.Label(new Rect(plate.x + i * plate.width / counts.Length, plate.y,
                    plate.width / counts.Length, plate.height), counts[i], summary);

            float horizontalPadding = 28f * s, cardGap = 14f * s;
            float cardPadding = 14f * s, emblem = 53f * s;
            // The vertical bar is always shown (see BeginScrollView below), so its width is kept
            // out of the grid.
            float scrollBarWidth = Mathf.Max(16f * s,
                GUI.skin.verticalScrollbar.fixedWidth + 4f);
            float contentWidth = width - scrollBarWidth;
            float gridWidth = contentWidth - 2 * horizontalPadding;
            // As many columns of at least 335 scaled pixels as fit, from 1 to 6. Example at 1920
            // wide, s = 1, with a 16-pixel bar: grid 1848, floor(1862 / 349) = 5 columns, each
            // (1848 − 56) / 5 = 358.4 wide.
            int cardGridColumns = Mathf.Clamp(Mathf.FloorToInt((gridWidth + cardGap)
                / (335f * s + cardGap)), 1, 6);
            float cardWidth = (gridWidth - cardGap * (cardGridColumns - 1)) / cardGridColumns;
            float contentW = cardWidth - 2 * cardPadding;
            float textW = contentW - emblem - 12f * s;
            var nameStyle = new GUIStyle(sText) { fontStyle = FontStyle.Bold,
                alignment = TextAnchor.UpperLeft, richText = false };
            var statusStyle = new GUIStyle(sSmall) { alignment = TextAnchor.UpperLeft,
                richText = false };
            var perkStyle = new GUIStyle(sSmall) { alignment = TextAnchor.UpperLeft };
            var lodgeSections = new List<KeyValuePair<string, List<KeyValuePair<LodgeCard, int>>>>();
            // One section per biome, in biome order. Each adds a heading entry (with no row list)
            // and then its card rows.
            foreach (var section in cards
                .GroupBy(c => Professions.BiomeRank(c.Node))
                .OrderBy(g => g.Key))
            {
                int found = section.Count(c => c.Known);
                lodgeSections.Add(new KeyValuePair<string, List<KeyValuePair<LodgeCard,int>>>(
                    Professions.BiomeName(section.Key) + "   <color=#9e958a>" + found +
                    " / " + section.Count() + " found</color>", null));
                // Listed cards fill rows from the left. Cards not listed fill the free cells at
                // the right end of the current row, and then new rows, right-aligned. When a biome
                // has no listed cards, all its cards are placed from the left.
                var catalogue = section.Where(c => Professions.Listed(c.Node)).ToList();
                var staged = section.Where(c => !Professions.Listed(c.Node)).ToList();
                if (catalogue.Count == 0) { catalogue = staged; staged = new List<LodgeCard>(); }
                var row = new List<KeyValuePair<LodgeCard, int>>();
                for (int i=0;i<catalogue.Count;i++)
                {
                    // A full row is closed before the next card is added.
                    if (row.Count==cardGridColumns) { lodgeSections.Add(new(null,row)); row = new(); }
                    row.Add(new(catalogue[i],row.Count));
                }
                for (int offset=0;offset<staged.Count;)
                {
                    int left = cardGridColumns-row.Count;
                    // The row is closed without advancing, so the same staged cards are placed in
                    // the next row.
                    if (left<=0) { lodgeSections.Add(new(null,row)); row=new(); continue; }
                    int count = Mathf.Min(left,staged.Count-offset);
                    // Staged cards take the last columns of the row. Example: 5 columns with 3
                    // listed cards and 4 staged: columns 3 and 4 here, then columns 3 and 4 of a
                    // new row.
                    for(int i=0;i<count;i++) row.Add(new(staged[offset+i],cardGridColumns-count+i));
                    offset += count;
                }
                if (row.Count>0) lodgeSections.Add(new(null,row));
            }
            var heading = new GUIStyle(sTree) { alignment=TextAnchor.LowerLeft, richText=true };
            heading.normal.textColor = Gold;
            float sectionHeight = 40f*s;
            int sectionCount = lodgeSections.Count;
            // Prefix sums of entry heights, so each row's top and the total height are known
            // before drawing.
            var starts = new float[sectionCount+1];
            for (int si=0;si<sectionCount;si++)
            {
                var group = lodgeSections[si];
                // A heading is 40 scaled pixels high; a row is as tall as its tallest card.
                float height = group.Value==null ? sectionHeight : 0f;
                foreach (var item in group.Value ?? new List<KeyValuePair<LodgeCard,int>>())
                {
                    var card = item.Key;
                    // The measured heights are stored on the card objects; LodgeCard is a class,
                    // so the drawing pass reads the same values.
                    card.HeaderHeight = Mathf.Max(emblem, nameStyle.CalcHeight(new GUIContent(card.Name), textW)+20f*s);
                    card.StatusHeight = statusStyle.CalcHeight(new GUIContent(card.Status), contentW);
                    card.PerksHeight = perkStyle.CalcHeight(new GUIContent(card.Perks), contentW);
                    height = Mathf.Max(height, card.HeaderHeight + card.StatusHeight + card.PerksHeight + 2f*cardPadding + 20f*s);
                }
                starts[si+1] = starts[si] + height + cardGap;
            }
            float viewTop = 227f*s, viewBottom = Screen.height-75f*s;
            var view = new Rect(0,viewTop,width,viewBottom-viewTop);
            float contentHeight = starts[sectionCount]+cardPadding;
            professionScroll = GUI.BeginScrollView(view,professionScroll,
                new Rect(0,0,contentWidth,Mathf.Max(contentHeight,view.height-2)), false, true);
            var scrollMouse=Event.current.mousePosition; bool inView=view.Contains(mouse);
            for (int si=0;si<sectionCount;si++)
            {
                float rowTop = starts[si]+2f*s, rowHeight=starts[si+1]-starts[si]-cardGap;
                // Entries entirely outside the visible scroll range are skipped.
                if (rowTop+rowHeight < professionScroll.y || rowTop > professionScroll.y+view.height) continue;
                var group = lodgeSections[si];
                if (group.Value==null)
                {
                    // A section heading with its biome name and found count, underlined by a thin
                    // rule.
                    GUI.Label(new Rect(horizontalPadding,rowTop,gridWidth,rowHeight-6f*s),
                        group.Key, heading);
                    GUI.color=CardEdge; GUI.DrawTexture(new Rect(horizontalPadding,rowTop+rowHeight-3f*s,gridWidth,1*s),Icons.White); GUI.color=Color.white;
                    continue;
                }
                foreach (var item in group.Value)
                {
                    var card = item.Key;
                    // The card's x comes from its column index, so right-aligned staged cards keep
                    // their gaps.
                    var box = new Rect(horizontalPadding + item.Value*(cardWidth+cardGap), rowTop, cardWidth, rowHeight);
                    bool hover = inView && box.Contains(scrollMouse);
                    if (hover) hovered = card.Node;
                    // A gold border marks a ready card or the hovered one.
                    GUI.color = card.Ready || hover ? Gold : CardEdge;
                    GUI.DrawTexture(new Rect(box.x-1f,box.y-1f,box.width+2f,box.height+2f),Icons.White);
                    GUI.color=Color.white; GUI.DrawTexture(box, hover ? bar : column);

                    float cx=box.x+cardPadding, cy=box.y+cardPadding;
                    var medalBox = new Rect(cx,cy,emblem,emblem);
                    GUI.DrawTexture(medalBox, lodgeBackdrop);
                    // The trophy itself as the card's emblem.
                    var trophy = Professions.TrophySprite(card.Node);
                    // The trophy sprite may sit in an atlas: its rectangle is turned into
                    // normalised texture coordinates so only that sprite is drawn. Trophies not
                    // yet found are drawn greyed and faded.
                    if (trophy != null && trophy.texture != null)
                    {
                        var tex = trophy.texture; var spriteRect = trophy.textureRect;
                        GUI.color = card.Known ? Color.white : new Color(0.74f,0.74f,0.74f,0.65f);
                        GUI.DrawTextureWithTexCoords(new Rect(cx+3*s,cy+3*s,emblem-6*s,emblem-6*s), tex,
                            new Rect(spriteRect.x/tex.width,spriteRect.y/tex.height,spriteRect.width/tex.width,spriteRect.height/tex.height));
                        GUI.color=Color.white;
                    }
                    float tx=medalBox.xMax+12f*s;
                    float nameH = nameStyle.CalcHeight(new GUIContent(card.Name), textW);
                    nameStyle.normal.textColor = card.Known ? Ink : Muted;
                    GUI.Label(new Rect(tx,cy,textW,nameH), card.Name, nameStyle);
                    // One pip per rank, 15 scaled pixels apart: gold for earned ranks, border
                    // colour for the rest.
                    for (int k = 0; k < card.Node.MaxRank; k++)
                        Disc(new Vector2(tx + (5f+k*15f)*s, cy + nameH + 11f*s), 9f*s, k < card.Rank ? Gold : CardEdge);

                    float statusTop=cy+card.HeaderHeight+7f*s;
                    // The status reads gold when the mastery is ready or mastered.
                    statusStyle.normal.textColor = card.Ready || card.Rank>=card.Node.MaxRank ? Gold : Muted;
                    GUI.Label(new Rect(cx,statusTop,contentW,card.StatusHeight), card.Status, statusStyle);
                    float ruleY=statusTop+card.StatusHeight+5f*s;
                    GUI.color = CardEdge; GUI.DrawTexture(new Rect(cx,ruleY,contentW,1*s), Icons.White); GUI.color=Color.white;
                    perkStyle.normal.textColor = card.Known ? Ink : Muted;
                    GUI.Label(new Rect(cx,ruleY+7f*s,contentW,card.PerksHeight), card.Perks, perkStyle);
                }
            }
            GUI.EndScrollView();
        }

        void DrawHearthsong(TreeDef support, Vector2 mouse)
        {
            float centerX = Screen.width / 2f;
            var title = new GUIStyle(sTree)
                { alignment = TextAnchor.MiddleCenter };
            var note = new GUIStyle(sSmall)
                { alignment = TextAnchor.MiddleCenter };
            title.normal.textColor = support.Color;
            GUI.Label(new Rect(centerX-190*s,97*s,380*s,30*s),
                "Hearthsong · Team healing", title);
            // The race power's summary, under the title.
            var power = RacesBridge.PowerInfo("hearthfolk")?.Split(new[] { '\n' }, 4);
            // The power info is split into at most four lines. The fourth, a description, is shown
            // under the title when it has text.
            if (power != null && power.Length >= 4 && power[3].Length > 0)
                GUI.Label(new Rect(centerX-320*s,128*s,640*s,24*s), power[3], note);

            // On the race art when it was drawn this frame, so the branches land on
            // the emblem.
            bool art = artRectFrame == Time.frameCount && !showProfession;
            // The art branches are drawn only if the illustration was stamped in this same frame
            // and the profession page is not open.
            if (art)
                DrawArtBranches(HearthBranches.Spots, mouse, aroundPortrait: true);

            for (int i = 0; i < support.Nodes.Count; i++)
            {
                var n = support.Nodes[i];
                // Talents with a spot on the art are drawn by DrawArtBranches.
                if (HearthBranches.Spots.Any(sp => sp.Node == n)) continue;
                // The fire-double talent is found by its id or, from index 2 on, by its key.
                if (n.Id == "hearthfolk.support.fireDouble"
                    || (i >= 2 && n.Keys.Any(k => k.Key == "hearth.fireDouble")))
                {
                    if (art)
                    {
                        // the fire-double talent has its own place on the art
                        var at = new Vector2(artRect.x + 0.1375598f * artRect.width,
                                             artRect.y + 0.8427205f * artRect.height);
                        float size = 48f*s;
                        var labelBox = new Rect(at.x + size/2 + 8f*s, at.y - 20f*s,
                            200f*s, 40f*s);
                        // On the art it sits at a fixed fraction of the art rectangle, with its
                        // name to the right.
                        DrawNode(n, at, size, at, false, 200f*s, mouse, labelBox: labelBox, labelSide: 1);
                        continue;
                    }
                    // Without the art it sits to the right of centre on the 190-pixel line.
                    DrawNode(n, new Vector2(centerX+255f*s, 190f*s), 48f*s,
                        new Vector2(centerX, 190f*s), false, 130f*s, mouse);
                    continue;
                }
                // Other talents go left of centre for index 0 and right of centre for any later
                // index.
                var c = new Vector2(centerX + (i == 0 ? -85f : 85f)*s, 190f*s);
                DrawNode(n, c, 48f*s, new Vector2(centerX, 190f*s), false, 130f*s, mouse);
            }
        }

        /// <summary>Talent branches drawn on the race art: each line starts at its parent,
        /// at a painted start point, or just outside the emblem, and runs out to its star.</summary>
        void DrawArtBranches(List<HearthBranches.Spot> spots, Vector2 mouse,
            bool aroundPortrait = false)
        {
            // Nothing is drawn without spots or without art stamped in this frame, since the
            // positions are fractions of the art.
            if (spots.Count == 0 || artRectFrame != Time.frameCount) return;
            // Maps spot coordinates, given in a 1672 by 941 frame, onto the art rectangle.
            // Example: x = 836 lands at the middle of the art.
            Vector2 tr(Vector2 a) => new Vector2(
                artRect.x + a.x / 1672f * artRect.width,
                artRect.y + a.y / 941f * artRect.height);
            var centre = tr(HearthBranches.ArtCentre);
            // Same art scale as ls, times s, used to size the stars with the art.
            float lineScale = artRect.width / 1672f / IllustrationScale1080 * s;
            var at = new Dictionary<Node, Vector2>();
            foreach (var sp in spots) at[sp.Node] = tr(sp.Art);

            // 8% outside the portrait radius used by the trees (80 scaled pixels).
            float outsideEmblem = 80f*s * 1.08f;
            if (aroundPortrait)
            {
                // Per branch, the stars nearer the centre than its tips are spread out
                // between the emblem's edge and those tips, so none sit on the emblem.
                float floor = outsideEmblem + 22f * s;
                // Each spot's branch root, found by following From links while the parent is also
                // in the list.
                var root = new Dictionary<Node, Node>();
                foreach (var sp in spots)
                {
                    var cur = sp;
                    while (cur.From != null && spots.FirstOrDefault(q => q.Node == cur.From) is { } prev)
                        cur = prev;
                    root[sp.Node] = cur.Node;
                }
                // Talents some other spot hangs from; spots not in this set are the tips of their
                // branches.
                var parents = new HashSet<Node>(spots.Where(q => q.From != null)
                    .Select(q => q.From));
                foreach (var g in spots.GroupBy(q => root[q.Node]))
                {
                    var children = g.Where(q => !parents.Contains(q.Node)).ToList();
                    if (children.Count == 0) continue;
                    // most is the distance of the nearest tip. If even that is within the floor,
                    // the branch is left alone.
                    float most = children.Min(q => (at[q.Node] - centre).magnitude);
                    if (most <= floor) continue;
                    foreach (var sp in g)
                    {
                        var d = at[sp.Node] - centre;
                        float dist = d.magnitude;
                        if (dist >= most || dist < 0.001f) continue;
                        // Distances from 0 to most are remapped linearly onto floor to most, so
                        // inner stars move out of the emblem while tips stay put. Example: floor
                        // 108.4 and most 300 put a star at 100 at 108.4 + 100 × 191.6 / 300 ≈
                        // 172.3.
                        at[sp.Node] = centre + (d / dist) * (floor + dist * (most - floor) / most);
                    }
                }
            }

            foreach (var sp in spots)
            {
                var c = at[sp.Node];
                Vector2 start;
                // A line starts at the parent's star, else at a painted start point, else just
                // outside the emblem.
                if (sp.From != null) start = at[sp.From];
                else if (sp.StartArt != null) start = tr(sp.StartArt.Value);
                else
                {
                    // Example: with the emblem edge at 86.4 pixels, a star 100 pixels out starts
                    // its line at min(86.4, 60) = 60.
                    var away = (c - centre);
                    // just outside the emblem on this spot's side; for a spot close to
                    // the emblem the line starts 60% of the way out
                    start = centre + away.normalized * Mathf.Min(outsideEmblem, away.magnitude * 0.6f);
                }
                bool lit = Progress.Rank(sp.Node) > 0 && (sp.From == null || Progress.Rank(sp.From) > 0);
                // A painted link shows on the art already, so it is drawn only once lit.
                if (!sp.PaintedLink || lit) StarLine(start, c, lit, sp.Node.Tree.Color);
            }
            foreach (var sp in spots)
            {
                var c = at[sp.Node];
                // Marked spots are larger. Sizes follow the art scale but never drop below 60%.
                float size = (sp.Yellow ? 44f : 32f) * Mathf.Max(lineScale, 0.6f);
                if (sp.Yellow)
                    GlowAt(c, size * 2.4f, new Color(Gold.r, Gold.g, Gold.b,
                        0.28f + 0.08f*Mathf.Sin(Time.unscaledTime*2.2f)));
                DrawStar(sp.Node, c, size, mouse, default, 0);
                if (sp.Yellow)
                {
                    // a price badge at the star's top-right
                    var badge = new Vector2(c.x + size*0.42f, c.y - size*0.42f);
                    // A cost badge at the star's upper right, in the tree colour once learned,
                    // gold before.
                    Disc(badge, 18f*s, new Color(0.08f, 0.06f, 0.04f, 1f));
                    Disc(badge, 15f*s, Progress.Rank(sp.Node) > 0 ? sp.Node.Tree.Color : Gold);
                    var num = new GUIStyle(sNode) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
                    num.normal.textColor = new Color(0.1f, 0.07f, 0.04f);
                    GUI.Label(Square(badge, 18f*s), sp.Node.Cost.ToString(), num);
                }
            }
        }

        /// <summary>The tree legend, bottom-left: each tree's colour with its point
        /// total, on a translucent plate so the labels keep the tree's colour.</summary>
        Rect LegendRect(List<TreeDef> trees)
        {
            float width = 120f * s;
            foreach (var t in trees)
                width = Mathf.Max(width, sSmall.CalcSize(new GUIContent("<b>" + t.Name + "</b>  "
                    + Progress.PointsIn(t) + " pts")).x + 44f*s);
            // As wide as the longest entry plus 44 scaled pixels, between 120 and 300.
            width = Mathf.Min(width, 300f*s);
            int entries = trees.Count;
            float height = 24f*s * entries + 16f*s;
            // Sits 10 pixels above the bottom button row. It is also a label obstacle in
            // DrawWeapon, so it must match DrawLegend. Example: 3 trees at s = 1 give height 88
            // and top 1080 − 70 − 88 = 922.
            return new Rect(24f*s, Screen.height - 60f*s - 10f*s - height, width, height);
        }

        void DrawLegend(List<TreeDef> trees)
        {
            float row = 24f*s;
            var box = LegendRect(trees);
            float width = box.width;
            GUI.color = new Color(1, 1, 1, 0.6f);
            GUI.DrawTexture(box, talentPlate);
            GUI.color = Color.white;
            for (int i = 0; i < trees.Count; i++)
            {
                var t = trees[i];
                // Each entry is 24 scaled pixels tall, with a coloured dot and the name in the
                // tree colour.
                float y = box.y + 8f*s + i * row;
                GUI.color = t.Color;
                GUI.DrawTexture(new Rect(box.x + 12f*s, y + 7f*s, 10f*s, 10f*s), Icons.Circle);
                GUI.color = Color.white;
                GUI.Label(new Rect(box.x + 30f*s, y, width - 40f*s, row),
                    "<color=#" + Hex(t.Color) + "><b>" + t.Name + "</b></color>  <color=#d5c5af>"
                    + Progress.PointsIn(t) + " pts</color>", sSmall);
            }
        }

        void DrawPortrait(Vector2 c, float R0, Vector2 mouse, bool showName = true)
        {
            // A preview shows the previewed race's portrait.
            string race = previewRace ?? Progress.RaceId;
            // r is a diameter: twice the radius the arms start from.
            float r = R0 * 2f;

            // A pulsing gold halo, then the race art, or the hub icon when there is none.
            Disc(c, r * 1.18f, new Color(Gold.r, Gold.g, Gold.b,
                0.12f + 0.05f*Mathf.Sin(Time.unscaledTime*2f)));
            // Opaque backdrop, so nothing behind shows through the art.
            Disc(c, r, new Color(0.1f, 0.08f, 0.06f, 1f));
            // The round portrait from the race art is used first, then a portrait icon, then the
            // hub icon.
            Texture2D pic = RoundPortrait(race) ?? Icons.Get("Portrait_" + race);
            if (pic != null) GUI.DrawTexture(Square(c, r * 0.94f), pic);
            else
            {
                var hub = Icons.Get("Hub");
                if (hub != null) GUI.DrawTexture(Square(c, r * 0.7f), hub);
            }
            GUI.color = Gold;
            GUI.DrawTexture(Square(c, r * 1.04f), Icons.Ring);
            GUI.color = Color.white;

            string name = race == null ? "RentaZa"
                : (RacesBridge.Summary(race)?.Split('\n')[0] ?? race);
            var nameStyle = new GUIStyle(sTree) { alignment = TextAnchor.MiddleCenter, wordWrap = false };
            if (showName)
                GUI.Label(new Rect(c.x - 200f*s, c.y - R0 - 46f*s, 400f*s, 34f*s), name, nameStyle);

            // Past here the level chip and the portrait hover apply only to the player's own race.
            if (previewRace != null) return; // a preview has no level chip to hover

            var level = new Rect(c.x - 62f*s, c.y + R0 - 16f*s, 124f*s, 28f*s);
            GUI.DrawTexture(level, bar);
            GUI.color = Gold; GUI.DrawTexture(new Rect(level.x, level.y, level.width, 2*s), Icons.White);
            GUI.color = Color.white;
            var lvl = new GUIStyle(sNode) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            GUI.Label(level, "Level " + Progress.ActiveLevel, lvl);
            GUI.Label(new Rect(c.x - 105f*s, level.yMax + 5f*s, 210f*s, 24f*s), "Start a talent path",
                new GUIStyle(sSmall) { alignment = TextAnchor.MiddleCenter });

            // Hovering inside the portrait radius marks it for the portrait tooltip and the click
            // that opens the portrait page.
            if ((mouse - c).sqrMagnitude <= R0 * R0) portraitHovered = true;
        }

        /// <summary>The race artwork cut into a disc with a soft edge, cached per race.</summary>
        static readonly Dictionary<string, Texture2D> roundPortraits = new();
        static Texture2D RoundPortrait(string race)
        {
            if (race == null) return null;
            // Results are cached per race, nulls included, so a missing or failing portrait is
            // tried only once.
            if (roundPortraits.TryGetValue(race, out var cached)) return cached;
            Texture2D rounded = null;
            try
            {
                var src = RacesBridge.Portrait(race);
                if (src != null)
                {
                    // The largest centred square of the source.
                    int w = src.width, h = src.height, d = Mathf.Min(w, h); // square crop
                    // Reading pixels requires a readable texture; the surrounding catch logs any
                    // exception and caches null.
                    var px = src.GetPixels((w - d) / 2, (h - d) / 2, d, d);
                    float cut = d / 2f, cx = d / 2f - 0.5f;
                    for (int y = 0; y < d; y++)
                        for (int x = 0; x < d; x++)
                        {
                            float dist = Mathf.Sqrt((x - cx)*(x - cx) + (y - cx)*(y - cx));
                            var p = px[y * d + x];
                            // Alpha is kept fully inside one pixel of the rim and fades to zero
                            // across the last pixel. Example: d = 100, a pixel at distance 49.7
                            // keeps 30% of its alpha.
                            p.a *= Mathf.Clamp01(cut - dist);
                            px[y * d + x] = p;
                        }
                    // Hidden and not saved, like the solid textures; clamped so edges do not wrap.
                    rounded = new Texture2D(d, d, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
                    rounded.wrapMode = TextureWrapMode.Clamp;
                    rounded.SetPixels(px); rounded.Apply();
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Race portrait for the talent screen: " + e.Message); }
            roundPortraits[race] = rounded;
            return rounded;
        }

        string PortraitTip(List<TreeDef> trees)
        {
            string gold = "#" + Hex(Gold);
            var sb = new StringBuilder();
            // Race and level first, then the race power, then what is learned per tree.
            string race = Progress.RaceId;
            // The first line of the race summary is the tooltip title, with a fixed fallback.
            var summary = race != null ? RacesBridge.Summary(race)?.Split('\n') : null;
            string title = (summary != null && summary.Length > 0) ? summary[0] : "RentaZa";
            sb.Append("<size=" + Mathf.RoundToInt(21f*s) + "><b>" + title + "</b></size>\n");
            sb.Append("<color=#9e958a>Level " + Progress.ActiveLevel + "  ·  "
                + Progress.SpentPoints + " points spent  ·  " + Progress.FreePoints + " free</color>\n");
            var power = (race != null ? RacesBridge.PowerInfo(race)?.Split(new[] { '\n' }, 4) : null);
            // A power line with fewer than four parts is ignored.
            if (power != null && power.Length < 4) power = null;
            var powerTree = trees.FirstOrDefault(t => t.Slot == 2);
            if (power != null)
            {
                // cooldowns of a minute or more read in minutes
                float cd; float.TryParse(power[2], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out cd);
                // The cooldown comes from the third part, parsed with the invariant culture.
                // Example: 90 reads "1.5 min", 45 reads "45 s"; 0 or unparsable text reads
                // "triggers by itself".
                sb.Append("\n<b>Race power: " + power[0] + "</b>  <color=#9e958a>"
                    + (cd > 0 ? power[1] + "  ·  " + (cd >= 60 ? (cd/60f).ToString("0.#") + " min" : cd.ToString("0") + " s")
                        + " cooldown" : "triggers by itself") + "</color>\n");
                if (power[3].Length > 0)
                    sb.Append("<color=#9e958a>" + power[3] + "</color>\n");
            }
            int shown = 0;
            // The race-power tree comes first, the rest in slot order. Only trees with learned
            // talents are listed.
            foreach (var t in trees.OrderBy(t => t == powerTree ? -1 : t.Slot))
            {
                var learned = t.Nodes.Where(n => Progress.Rank(n) > 0).ToList();
                if (learned.Count == 0) continue;
                sb.Append("\n<color=#" + Hex(t.Color) + ">●</color> <b>" + t.Name + "</b>  <color=#9e958a>"
                    + Progress.PointsIn(t) + " pts" + (t == powerTree && power != null ? "  ·  powers up " + power[0] : "") + "</color>\n");
                foreach (var n in learned)
                {
                    int rank = Progress.Rank(n), pend = Progress.PendingRank(n);
                    // Valued talents show their current value in gold; flag talents show none.
                    string show = n.Fmt != Fmt.Flag && n.Keys.Count > 0
                        ? "  <color=" + gold + ">" + Talents.FormatValue(n.Fmt, n.ValueAt(rank)) + "</color>" : "";
                    // The rank is shown only while below max on multi-rank talents.
                    string ranks = n.MaxRank > 1 && rank < n.MaxRank
                        ? "  <color=#9e958a>" + rank + "/" + n.MaxRank + "</color>" : "";
                    string pending = pend > 0 ? "  <color=#77716a>(not applied)</color>" : "";
                    sb.Append("   " + n.Name + show + ranks + pending + "\n");
                }
                shown++;
            }
            // The hint is added only when no tree had a learned talent.
            if (shown == 0)
                sb.Append("\n<color=#9e958a>No talents learned yet. Click a glowing talent to start.</color>\n");
            // The trailing line break is trimmed so the tooltip has no empty last line.
            return sb.ToString().TrimEnd('\n');
        }

        void DrawWebsiteButton()
        {
            float pad = 24f * s;
            var key = previewRace ?? Progress.RaceId;
            // Sits to the left of the help button, 10 scaled pixels apart.
            var r = new Rect(Screen.width - pad - 260f*s - 10f*s - 240f*s, Screen.height - pad - 36f*s,
                             240f*s, 36f*s);
            // Opens the web page for the shown race, using "none" when there is no race id.
            if (GUI.Button(r, "Talent trees website  ▸", sTalentSummaryButton))
                Application.OpenURL("https://talent-trees.example/#"
                    + (string.IsNullOrEmpty(key) ? "none" : key));
        }

        internal const string DiscordInvite = "https://discord.gg/INVITE_CODE";
        internal const string Website = "https://talent-trees.example/";
        bool showHelp;

        void DrawHelpPanel()
        {
            float pad = 24f * s;
            var button = new Rect(Screen.width - pad - 260f*s, Screen.height - pad - 36f*s,
                                  260f*s, 36f*s);
            // The help card toggles open and closed with its button.
            if (GUI.Button(button,
                (showHelp ? "▼" : "▲") + "  Help shape the mod", sTalentSummaryButton)) showHelp = !showHelp;
            if (!showHelp) return;

            const string text =
                "Telverel is a work in progress and needs real players. On our Discord you can:\n"
                + "• report a bug (#bug-reports)\n"
                + "• request compatibility with another mod (#compatibility-requests)\n"
                + "• talk balance and talent ideas (#balance-feedback, one forum per race)";
            float cardW = 440f*s, pw = cardW - 36f*s;
            var body = new GUIStyle(sSmall) { wordWrap = true, clipping = TextClipping.Overflow,
                alignment = TextAnchor.UpperLeft };
            float h = body.CalcHeight(new GUIContent(text), pw);
            // Card height: top padding, title, measured body, gap, button and bottom padding.
            float height = 14f*s + 34f*s + h + 14f*s + 38f*s + 16f*s;
            // Right-aligned with the button and opening upward above it.
            var box = new Rect(button.xMax - cardW, button.y - height - 8f*s, cardW, height);
            GUI.DrawTexture(box, bar);
            float px = box.x + 18f*s, yy = box.y + 14f*s;
            GUI.Label(new Rect(px, yy, pw, 30f*s),
                "<b><color=#ffd166>Help shape the mod</color></b>", sText);
            GUI.Label(new Rect(px, yy + 34f*s, pw, h), text, body);
            if (GUI.Button(new Rect(px, box.yMax - 38f*s - 16f*s, pw, 38f*s),
                "Open the Discord  (discord.gg/INVITE_CODE)", sButton))
                Application.OpenURL(DiscordInvite);
        }

        void DrawSummaryPanel()
        {
            // A fixed handle, so the panel can open upward without driving itself away.
            float pad = 24f * s;
            // The button stays fixed while the panel grows upward above it.
            var button = new Rect(pad, Screen.height - pad - 36f*s, 210f*s, 36f*s);
            if (GUI.Button(button, (showSummary ? "▼" : "▲") + "  Your talents", sTalentSummaryButton))
                showSummary = !showSummary;
            if (!showSummary) return;

            var sb = new StringBuilder();
            // Lists every ranked talent of the active trees, not the preview.
            foreach (var t in Talents.ActiveTrees)
                foreach (var n in t.Nodes)
                {
                    int rank = Progress.Rank(n);
                    if (rank <= 0) continue;
                    string show = n.Fmt != Fmt.Flag && n.Keys.Count > 0
                        ? "  <color=#ffd166>" + Talents.FormatValue(n.Fmt, n.ValueAt(rank)) + "</color>" : "";
                    sb.Append("<color=#" + Hex(t.Color) + ">" + n.Name + "</color>"
                        + (n.MaxRank > 1 ? " " + rank + "/" + n.MaxRank : "") + show + "\n");
                }
            // TrimEnd drops the last line break; an empty list shows a hint instead.
            string text = sb.Length > 0 ? sb.ToString().TrimEnd() : "Nothing learned yet. Click a glowing node to spend a point.";
            float w = 420f * s;
            float h = sTip.CalcHeight(new GUIContent(text), w);
            // Capped at half the screen height; longer text is cut off by the label.
            h = Mathf.Min(h, Screen.height * 0.5f);
            var r = new Rect(pad, button.y - h - 8f*s, w, h);
            GUI.DrawTexture(new Rect(r.x - 2, r.y - 2, r.width + 4, r.height + 4), barFill);
            GUI.DrawTexture(r, tipBg);
            GUI.Label(r, text, sTip);
            // The panel covers what lies beneath it: no hover or click reaches a star
            // behind it.
            if (r.Contains(Event.current.mousePosition))
            {
                hovered = null;
                portraitHovered = false;
                // Only a press is consumed. OnGUI's click handling then never starts a press here,
                // so nothing behind the panel is learned.
                if (Event.current.type == EventType.MouseDown) Event.current.Use();
            }
        }

        static Rect Square(Vector2 c, float size) => new(c.x - size/2, c.y - size/2, size, size);

        /// <summary>A talent's ranks as a row of small "I" strokes under the star:
        /// learned ones lit, the ones not applied yet in gold, the rest dim.</summary>
        void RankStrokes(Node n, int rank, Vector2 at, float fontPx, Color tc)
        {
            int max = n.MaxRank;
            // The newest ranks that are pending, never more than the rank itself.
            int added = Mathf.Min(Progress.PendingRank(n), rank);
            var st = new GUIStyle(sNode)
                { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold,
                  fontSize = Mathf.RoundToInt(fontPx * s), richText = false, wordWrap = false };
            const string num = "I";
            var size = st.CalcSize(new GUIContent(num));
            float advance = size.x + 1f * s;
            // Row width for all ranks, each stroke one glyph wide plus one scaled pixel.
            float totalW = max * advance;
            // a dark plate under the row, so it reads on bright art
            var plate = new Rect(at.x - totalW / 2f - 4f*s, at.y - size.y / 2f, totalW + 8f*s, size.y);
            GUI.color = new Color(0.04f, 0.03f, 0.03f, 0.78f);
            GUI.DrawTexture(plate, Icons.White);
            GUI.color = Color.white;
            var earned = Color.Lerp(tc, Color.white, 0.35f);
            for (int i = 0; i < max; i++)
            {
                var r = new Rect(at.x - totalW / 2f + i * advance, plate.y, advance, size.y);
                Color col;
                if (i < rank)
                {
                    // The last added strokes of the rank are gold (pending), earlier ones lit.
                    // Example: rank 3 with 1 pending gives strokes 0 and 1 lit, stroke 2 gold, the
                    // rest dim.
                    col = i >= rank - added ? Gold : earned;
                    GlowAt(r.center, size.y * 1.1f,
                        new Color(col.r, col.g, col.b, 0.35f));
                }
                else col = new Color(0.36f, 0.33f, 0.3f, 0.75f);
                st.normal.textColor = col;
                GUI.Label(r, num, st);
            }
        }

        /// <summary>Undo and Apply: planned points only count and save once applied;
        /// the last few applied points can still be undone for free.</summary>
        void DrawApplyBar(Vector2 mouse)
        {
            // Hidden in a preview or before progress has loaded.
            if (previewRace != null || !Progress.Loaded) return;
            float pad = 24f * s, w = 170f * s, wA = 200f * s, gap = 10f * s, h = 36f * s;
            // beside the summary button
            var x0 = pad + 220f*s;
            var y0 = Screen.height - pad - h;
            // If the two buttons beside the summary button would reach within 290 scaled pixels of
            // the screen centre, they are centred on their own line above the footer.
            if (x0 + w + gap + wA > Screen.width / 2f - 290f * s)
            {
                // not enough room beside the panel: centre it on its own line, above the panel
                x0 = Screen.width / 2f - (w + gap + wA) / 2f;
                y0 = Screen.height - 44f * s - h - 10f * s;
            }
            int pending = Progress.PendingCount;
            int undos = Progress.UndoCount;
            var undo = new Rect(x0, y0, w, h);
            var apply = new Rect(x0 + w + gap, y0, wA, h);

            bool was = GUI.enabled;
            // Undo is available while points are pending or free undos remain.
            GUI.enabled = was && (pending > 0 || undos > 0);
            // after Apply the undo is free; once more points wait, the count comes back
            string undoLabel = pending > 0 || undos == 0
                ? "↶  Undo" : "↶  Undo (" + undos + " free)";
            // Undo reports its own message, which is shown centred.
            if (GUI.Button(undo, undoLabel, sButton))
            { Progress.Undo(out var msg); Player.m_localPlayer?.Message(
                MessageHud.MessageType.Center, msg); }

            // Apply is enabled only while points are pending.
            GUI.enabled = was && pending > 0;
            // bold and pulsing gold while points wait: the one control you still need
            var applyStyle = new GUIStyle(sButton) { fontStyle = pending > 0 ? FontStyle.Bold : FontStyle.Normal };
            // The pulse is a squared sine between 0 and 1, so it rests dim longer than bright.
            float pulse = pending > 0
                ? Mathf.Pow(0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 6f), 2f) : 0f;
            if (pending > 0)
            {
                applyStyle.normal.textColor = Color.Lerp(Gold, Color.white, pulse);
                applyStyle.hover.textColor = Color.white;
                GlowAt(apply.center, wA * 1.25f, new Color(Gold.r, Gold.g, Gold.b, 0.22f + 0.5f * pulse));
            }
            bool pressed = GUI.Button(apply, pending > 0
                ? "Apply  (" + pending + (pending == 1 ? " point)" : " points)") : "Applied", applyStyle);
            // A pulsing gold wash and a four-line gold outline over the Apply button.
            if (pending > 0)
            {
                GUI.color = new Color(Gold.r, Gold.g, Gold.b, 0.06f + 0.26f * pulse);
                GUI.DrawTexture(apply, Icons.White);
                var edge = new Color(Gold.r, Gold.g, Gold.b, 0.55f + 0.45f * pulse);
                float th = 2f*s;
                Line(new Vector2(apply.xMin, apply.yMin), new Vector2(apply.xMax, apply.yMin), edge, th);
                Line(new Vector2(apply.xMin, apply.yMax), new Vector2(apply.xMax, apply.yMax), edge, th);
                Line(new Vector2(apply.xMin, apply.yMin), new Vector2(apply.xMin, apply.yMax), edge, th);
                Line(new Vector2(apply.xMax, apply.yMin), new Vector2(apply.xMax, apply.yMax), edge, th);
                GUI.color = Color.white;
            }
            if (pressed)
            {
                // Apply returns the points it spent; the sound plays only when that is more than
                // 0.
                int spent = Progress.Apply();
                if (spent > 0) Sfx(apply: true);
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                    "Applied " + spent + " talent point" + (spent == 1 ? "" : "s")
                    + ". The last " + Progress.FreeUndos
                    + " can still be undone for free.");
            }
            GUI.enabled = was;

            if (pending > 0)
                GUI.Label(new Rect(x0, y0 - 24f*s, w + gap + wA + 200f*s, 22f*s),
                    "<color=#ffd166>" + pending + " point" + (pending == 1 ? "" : "s")
                    + " not applied yet: no effect until you press Apply</color>", sSmall);

            // The tooltip names the talent Undo would take back: a pending one while points wait,
            // else the last applied one.
            if (undo.Contains(mouse))
            {
                var last = pending > 0 ? Progress.LastPending : Progress.LastApplied;
                Tooltip(last == null ? "Nothing to undo."
                    : pending > 0 ? "Take back " + last.Name + " (not applied yet)."
                    : "Take back " + last.Name + " for free.\nThe last "
                        + Progress.FreeUndos + " applied points can be undone without a reset ("
                        + undos + " left).", mouse);
            }
            else if (apply.Contains(mouse))
                Tooltip(pending > 0
                    ? "Make the new points count and save them."
                    : "Click talents to plan points, then Apply.", mouse);
        }

        static void Sfx(bool apply)
        {
            // The game's inventory effects are reused: the crafting effect for Apply, the
            // item-move effect for learning.
            var igui = InventoryGui.instance;
            var pl = Player.m_localPlayer;
            // No sound without an inventory or a local player.
            if (igui == null || pl == null) return;
            try
            {
                var list = apply ? igui.m_craftItemDoneEffects : igui.m_moveItemEffects;
                if (list == null) return;
                // Played at the player's position; failures are logged at debug level and ignored.
                list.Create(pl.transform.position, Quaternion.identity, null, 1f, -1);
            }
            catch (Exception e) { Plugin.Log.LogDebug("Talent sound: " + e.Message); }
        }

        static void Disc(Vector2 c, float size, Color col)
        {
            GUI.color = col;
            // A tinted circle texture; GUI.color is reset afterwards.
            GUI.DrawTexture(Square(c, size), Icons.Circle);
            GUI.color = Color.white;
        }

        static void Line(Vector2 a, Vector2 b, Color c, float w)
        {
            var d = b - a;
            // Lines shorter than one pixel are skipped.
            if (d.sqrMagnitude < 1f) return;
            var prev = GUI.matrix;
            GUI.color = c;
            // RotateAroundPivot takes its pivot in screen space, so the start point is first
            // passed through the current matrix (the zoom). The rectangle is then drawn along +x
            // from a.
            GUIUtility.RotateAroundPivot(Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg,
                (Vector2)prev.MultiplyPoint3x4(a));
            GUI.DrawTexture(new Rect(a.x, a.y - w / 2f, d.magnitude, w), Icons.White);
            // The matrix is restored so the rotation does not leak into later draws.
            GUI.matrix = prev;
            GUI.color = Color.white;
        }

        /// <summary>One talent as its icon on a glow, with its rank strokes, a cost coin
        /// and its name. labelBox/labelSide put the name in a given box instead of
        /// beside the star; outward gives stars well to the side a side label.</summary>
        void DrawNode(Node n, Vector2 c, float size, Vector2 center, bool vertical, float labelW, Vector2 mouse, bool outward = false, Rect labelBox = default, int labelSide = -1)
        {
            // Talents costing under 3 are drawn at 80% size, as in DrawStar.
            if (n.Cost < 3) size *= SmallTalent; // smaller glow + art follow the star
            int rank = Progress.Rank(n);
            bool lit = rank > 0;
            bool can = Progress.WhyNot(n) == null;
            bool bigger = n.Tier != Tier.Basic;
            var col = n.Tree.Color;

            // Glow: non-starters radiate (dim when locked/planned), learnable starters pulse
            if (bigger && !n.Planned)
            {
                // a slow pulse, brightest when learnable
                float pulse = (can ? 0.35f : lit ? 0.22f : 0.12f) + 0.08f * Mathf.Sin(Time.unscaledTime * 2.2f);
                // Non-basic talents that are not planned always glow, brightest when learnable.
                GlowAt(c, size * 1.8f, new Color(col.r, col.g, col.b, Mathf.Min(1f, pulse * 1.6f)));
            }
            else if (can)
            {
                // a pulsing glow on talents you can learn right now
                float p = 0.25f + 0.15f * Mathf.Sin(Time.unscaledTime * 3f);
                // Learnable basic talents pulse.
                GlowAt(c, size * 1.6f, new Color(col.r, col.g, col.b, Mathf.Min(1f, p * 1.6f)));
            }
            // A dark backing keeps the icon readable on any background.
            GlowAt(c, size * 1.3f, new Color(0, 0, 0, 0.7f)); // dark backing
            if (lit && !n.Planned) GlowAt(c, size * 1.25f, new Color(col.r, col.g, col.b, 0.45f));

            Texture2D icon = Icons.ForNode(n);
            if (icon != null)
            {
                // Icon alpha: planned 0.2, learned 1, learnable 0.85, locked 0.35.
                GUI.color = new Color(1, 1, 1, n.Planned ? 0.2f : lit ? 1f : can ? 0.85f : 0.35f);
                GUI.DrawTexture(Square(c, size * 0.86f), icon);
            }
            GUI.color = Color.white;

            // rank strokes under the star
            if (n.MaxRank > 1 && rank > 0)
                RankStrokes(n, rank, new Vector2(c.x, c.y + size / 2f), 14f, col);

            // 2+ point talents carry a small coin with their cost
            if (n.Cost > 1)
            {
                // A cost coin at the upper right for talents costing 2 or more, in the tree colour
                // once learned.
                var at = new Vector2(c.x + size*0.38f, c.y - size*0.38f);
                Disc(at, 20f*s, new Color(0.08f, 0.06f, 0.04f, 1f));
                Disc(at, 17f*s, lit ? col : Gold * 0.7f);
                var lb = new GUIStyle(sNode) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
                lb.normal.textColor = new Color(0.1f, 0.07f, 0.04f);
                GUI.Label(Square(at, 20f*s), n.Cost.ToString(), lb);
            }

            var nameStyle = new GUIStyle(sNode);
            // Planned talents are greyed; non-basic ones take the tree colour.
            if (n.Planned) nameStyle.normal.textColor = new Color(0.45f, 0.43f, 0.4f);
            else if (bigger) nameStyle.normal.textColor = col;
            string nm = n.Name + (n.Planned
                ? (n.NeedsMod != null ? " <i>(needs " + n.NeedsMod + ")</i>" : " <i>(planned)</i>") : "");

            // With a side given by the caller, the name goes in that box and hover is checked,
            // skipping the placement below.
            if (labelSide >= 0) // a box given by the caller
            {
                nameStyle.alignment = SideAnchor(labelSide);
                GUI.Label(labelBox, nm, nameStyle);
                if ((mouse - c).sqrMagnitude <= size * size / 4f) hovered = n;
                return;
            }

            // With outward, stars well to the side of the centre get side labels.
            var dir = (c - center).normalized;
            // With outward set, a star more than 60% to the side of the centre gets a side label.
            if (outward && !vertical && Mathf.Abs(dir.x) > 0.6f) vertical = true;

            if (vertical)
            {
                // Stars left of centre put their names to the left, right-aligned; others to the
                // right.
                bool left = c.x < center.x - 1f;
                nameStyle.alignment = left ? TextAnchor.MiddleRight : TextAnchor.MiddleLeft;
                GUI.Label(new Rect(left ? c.x - size/2 - 10f*s - labelW : c.x + size/2 + 10f*s,
                    c.y - 20f*s, labelW, 40f*s), nm, nameStyle);
            }
            else if (c.y < center.y - 1f)
            {
                // Stars above the centre put their names above, others below.
                nameStyle.alignment = TextAnchor.LowerCenter;
                GUI.Label(new Rect(c.x - labelW / 2, c.y - size / 2 - 40f*s, labelW, 34f*s), nm, nameStyle);
            }
            else
                GUI.Label(new Rect(c.x - labelW / 2, c.y + size / 2 + 9f*s, labelW, 34f*s), nm, nameStyle);

            if ((mouse - c).sqrMagnitude <= size * size / 4f)
                hovered = n;
        }

        void DrawXpFooter()
        {
            int level = Progress.ActiveLevel;
            double have, need;
            bool capped = false, progress = true;
            // The XP source follows the active system: PovCompat first, then EpicMMOCompat, else
            // this mod's own XP.
            if (PovCompat.Active) progress = PovCompat.TryLevelXp(out have, out need, out capped);
            else if (EpicMMOCompat.Active) progress = EpicMMOCompat.TryLevelXp(out have, out need);
            else
            {
                // XP within the current level. Example: XpFor(5) = 1000, XpFor(6) = 1500 and 1200
                // XP give 200 of 500, a 40% bar.
                double lo = Progress.XpFor(level);
                have = Progress.Xp - lo;
                need = Progress.XpFor(level + 1) - lo;
                capped = level >= Progress.MaxLevel;
            }
            var box = new Rect(Screen.width / 2f - 280f*s, Screen.height - 44f*s, 560f*s, 40f*s);
            GUI.DrawTexture(box, panel);
            // The shown count is whole XP, floored and never above the rounded-up level span.
            double bar = Math.Ceiling(need), shown = Math.Max(0.0, Math.Min(bar, Math.Floor(have)));
            string label = capped ? "Level " + level + "  ·  Max level"
                : !progress ? "Level progress unavailable"
                : string.Format("Level {0}    {1:N0} / {2:N0} XP    ·    {3:N0} XP to level {4}",
                    level, shown, bar, Math.Ceiling(Math.Max(0.0, need - have)), level + 1);
            GUI.Label(new Rect(box.x, box.y, box.width, 26f*s), label,
                new GUIStyle(sSmall) { alignment = TextAnchor.MiddleCenter });
            var bg = new Rect(box.x + 10f*s, box.y + 28f*s, box.width - 20f*s, 7f*s);
            GUI.DrawTexture(bg, column);
            // A capped level shows a full bar; an unavailable source shows an empty one.
            bg.width *= capped ? 1f : progress ? Mathf.Clamp01((float)(have/need)) : 0f;
            if (bg.width > 0f) GUI.DrawTexture(bg, barFill);
        }

        void DrawTopBar()
        {
            float bh = Header * s, pad = 24f * s;
            GUI.color = Color.white;
            GUI.DrawTexture(new Rect(0, 0, Screen.width, bh), bar);
            GUI.color = Color.white;
            GUI.color = new Color(1, 1, 1, 0.3f);
            GUI.DrawTexture(new Rect(0, bh - 1*s, Screen.width, 1*s), barFill);
            GUI.color = Color.white;
            int level = Progress.ActiveLevel;
            // The title is measured so the Beta tag sits just after it.
            var titleSize = sTitle.CalcSize(new GUIContent("RentaZa"));
            GUI.Label(new Rect(pad, 6f*s, titleSize.x + 4f*s, 40f*s), "RentaZa", sTitle);
            var beta = new Rect(pad + titleSize.x + 14f*s, 14f*s, 56f*s, 24f*s);
            GUI.DrawTexture(beta, column);
            GUI.Label(beta, "Beta", new GUIStyle(sSmall) { alignment = TextAnchor.MiddleCenter });
            // Reset asks for a second click within four seconds.
            bool confirming = Time.unscaledTime < resetConfirmUntil;
            // Reset needs a second click within four seconds; the first click starts that window.
            string resetLabel = confirming ? "Confirm reset" : "Reset talents (free)";
            string closeLabel = "Close (" + Plugin.MenuKey.Value + ")";
            var actionStyle = new GUIStyle(sButton) { wordWrap = false, clipping = TextClipping.Clip };
            float gap = 10f * s, right = Screen.width - pad;
            // Lays out the action buttons from the right edge leftward, each at least its minimum
            // width and wide enough for its label.
            Rect ActionRect(string label, float minimum)
            {
                float width = Mathf.Max(minimum * s,
                    actionStyle.CalcSize(new GUIContent(label)).x + 16f * s);
                var rect = new Rect(right - width, 24f * s, width, 36f * s);
                right = rect.x - gap;
                return rect;
            }
            var close = ActionRect(closeLabel, 120f);
            var reset = ActionRect(resetLabel, 230f);
            var pov = PovCompat.Installed
                ? ActionRect("Path of Valheiman", 220f)
                : new Rect();
            // the middle column: free points above, the race picker below
            float colW = Mathf.Min(Screen.width * .42f, right - 400f*s);
            // The level line names the active level source.
            string track = (PovCompat.Active ? "Path of Valheiman"
                : EpicMMOCompat.Active ? "EpicMMO" : "Talents") + " level " + level;
            // With an external level source, the level at which the next point comes is added.
            if (Progress.ExternalLevel)
                track += "   ·   Next talent point at level "
                    + (PovCompat.Active ? PovCompat.NextPointAt : EpicMMOCompat.NextPointAt);
            var levelStyle = new GUIStyle(sText)
                { wordWrap=false, alignment=TextAnchor.MiddleLeft };
            GUI.Label(new Rect(pad,43f*s,colW - 2f*pad,35f*s), track, levelStyle);
            GUI.Label(new Rect(colW,7f*s,400f*s,32f*s),
                "Available talent points: <color=#ffd166><b>" + Progress.FreePoints + "</b></color>",
                levelStyle);
            // The race arrows appear only with the races mod installed and races that have trees.
            if (Plugin.RacesInstalled && RaceOrder().Count > 0)
            {
                var arrow = new GUIStyle(sButton) { fontSize = Mathf.RoundToInt(20f*s),
                    fontStyle = FontStyle.Bold };
                float y = 44f*s, hh = 30f*s;
                // Either arrow steps the preview through the race cycle, wrapping back to the own
                // race.
                if (GUI.Button(new Rect(colW, y, 40f*s, hh), "◀", arrow)) StepPreview(-1);
                string whose = previewRace == null
                    ? (Progress.RaceId == null ? "Your trees" : "<b><color=#ffd166>" + RaceName(Progress.RaceId) + "</color></b>  (your race)")
                    : "<b><color=#cfe8ff>" + RaceName(previewRace) + "</color></b>  <color=#9e958a>(preview)</color>";
                GUI.Label(new Rect(colW + 50f*s, y, 300f*s, hh), whose,
                    new GUIStyle(sText) { alignment = TextAnchor.MiddleCenter });
                if (GUI.Button(new Rect(colW + 360f*s, y, 40f*s, hh), "▶", arrow)) StepPreview(1);
                // A preview adds a note under the bar that only the own race's talents can be
                // learned.
                if (previewRace != null)
                    GUI.Label(new Rect(pad, bh + 8f*s, 900f*s, 28f*s),
                        "<color=#cfe8ff>Preview of the " + RaceName(previewRace)
                        + " talents.</color> You learn only your own race's talents; change race at Eikthyr's Vegvisir (Shift+E).", sSmall);
            }
            else
            {
                string note = Plugin.RacesInstalled
                    ? (Progress.RaceId == null
                        ? "Choose a race (Telverel Races) to get your race's three trees"
                        : "<b><color=#ffd166>" + (RacesBridge.Summary(Progress.RaceId)?.Split('\n')[0] ?? Progress.RaceId)
                          + "</color></b>: Offensive, Defensive and Race trees")
                    : "Install Telverel Races for race trees";
                GUI.Label(new Rect(colW,44f*s,right - colW,36f*s), note, sSmall);
            }
            if (beta.Contains(Event.current.mousePosition))
                Tooltip("Work in progress (beta) · free · donations are very much appreciated (QR on the Nexus page) · feedback welcome in the Nexus comments",
                        Event.current.mousePosition);

            // Reset is disabled in a preview and when no points are spent. Enabled is set back to
            // true after.
            GUI.enabled = previewRace == null && Progress.SpentPoints > 0;
            if (GUI.Button(reset, resetLabel, actionStyle))
            {
                // The first click only opens the confirm window; TryReset runs on the second.
                if (!confirming) resetConfirmUntil = Time.unscaledTime + 4f;
                else TryReset();
            }
            GUI.enabled = true;
            if (reset.Contains(Event.current.mousePosition))
                Tooltip("Free, anywhere: every talent point comes back to spend again.\nClick twice to confirm. Hunting Lodge masteries stay.", Event.current.mousePosition);
            // Only sets a flag; Update closes this screen and opens the other tree.
            if (PovCompat.Installed && GUI.Button(pov, "Path of Valheiman", actionStyle))
                povRequested = true;
            if (PovCompat.Installed && pov.Contains(Event.current.mousePosition))
                Tooltip("Open the Path of Valheiman tree (your main progression).\nTelverel Talents is your class specialisation on top of it.",
                    Event.current.mousePosition);
            if (GUI.Button(close, closeLabel, actionStyle)) Close();
        }

        void TryReset()
        {
            var p = Player.m_localPlayer;
            // The confirm window is used up even when there is no player.
            resetConfirmUntil = 0f; // the second click spends it
            if (p == null) return;
            // The respec reports its own message, which is shown centred.
            Progress.TryRespec(out var msg);
            p.Message(MessageHud.MessageType.Center, msg);
        }

        /// <summary>Is there an Eikthyr's Vegvisir (named after Eikthyr, or pointing to
        /// one of its locations) within reach?</summary>
        static bool NearEikthyrStone(Player p, float range)
        {
            // Checks every Vegvisir within range. Either its object name or any of its location
            // names must contain "eikthyr", ignoring case.
            if (p == null) return false;
            foreach (var v in UnityEngine.Object.FindObjectsByType<Vegvisir>(FindObjectsSortMode.None))
            {
                if (v == null || Vector3.Distance(v.transform.position, p.transform.position) > range) continue;
                if (v.gameObject.name.IndexOf("eikthyr", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                if (v.m_locations != null)
                    foreach (var loc in v.m_locations)
                        if (loc != null && loc.m_locationName != null
                            && loc.m_locationName.IndexOf("eikthyr", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        void Tooltip(string text, Vector2 at)
        {
            float w = 400f * s;
            // Height measured at the fixed 400-pixel width.
            float h = sTip.CalcHeight(new GUIContent(text), w);
            float x = at.x + 22f*s, y = at.y + 14f*s;
            // Flips to the left of the cursor when it would pass the right edge, and moves up when
            // it would pass the bottom.
            if (x + w > Screen.width - 8f) x = at.x - w - 22f*s;
            if (y + h > Screen.height - 8f) y = Screen.height - 8f - h;
            var r = new Rect(x, y, w, h);
            GUI.DrawTexture(new Rect(r.x - 2, r.y - 2, r.width + 4, r.height + 4), barFill);
            GUI.DrawTexture(r, tipBg);
            GUI.Label(r, text, sTip);
        }

        /// <summary>
        /// Set by the top bar's button during the GUI pass and cleared by Update once handled.
        /// </summary>
        static bool povRequested;

        /// <summary>
        /// RGB only, without alpha, for rich-text colour tags.
        /// </summary>
        static string Hex(Color c) => ColorUtility.ToHtmlStringRGB(c);

        string NodeTip(Node n)
        {
            var sb = new StringBuilder();
            int rank = Progress.Rank(n);
            int pending = Progress.PendingRank(n);
            sb.Append("<size=" + Mathf.RoundToInt(21f*s) + "><b><color=#" + Hex(n.Tree.Color) + ">" + n.Name
                + "</color></b></size>\n");
            // Trophy masteries, basic talents and keystones or capstones each get their own cost
            // line. Basic talents show pending ranks.
            string tail = n.Prefabs != null
                ? "Rank " + rank + "/" + n.MaxRank + "  ·  paid with trophies, kept on talent resets"
                : n.Tier == Tier.Basic
                    ? "Rank " + rank + " of " + n.MaxRank
                      + (pending > 0 ? " (" + pending + " not applied)" : "")
                      + "  ·  1 point per rank"
                    : (n.Tier == Tier.Keystone ? "Keystone" : "Capstone") + "  ·  costs " + n.Cost + " points";
            sb.Append("<color=#9e958a>" + n.Tree.Name + "  ·  " + tail + "</color>\n\n");
            sb.Append(n.Text + "\n");

            // Locked keystones and capstones show the tree investment and, when set, the boss
            // gate.
            if (n.Tier != Tier.Basic && rank == 0 && !n.Planned)
            {
                string boss = n.BossGate;
                sb.Append("\nTree investment: "
                    + Progress.PointsIn(n.Tree) + "/" + n.PointsNeeded + " points");
                if (!string.IsNullOrWhiteSpace(boss))
                    sb.Append("  ·  Boss: " + Progress.BossName(boss));
                sb.Append("\n");
            }
            // Valued talents show their value now, at the next rank and at max rank.
            if (n.Fmt != Fmt.Flag && n.Keys.Count > 0)
            {
                if (rank > 0) sb.Append("Now: " + Talents.FormatValue(n.Fmt, n.ValueAt(rank)) + "\n");
                if (rank < n.MaxRank && rank > 0)
                    sb.Append("<color=#ffd166>Next rank: " + Talents.FormatValue(n.Fmt, n.ValueAt(rank + 1)) + "</color>\n");
                if (n.MaxRank > 1) sb.Append("<color=#9e958a>At max rank: "
                    + Talents.FormatValue(n.Fmt, n.ValueAt(n.MaxRank)) + "</color>\n");
            }

            var nope = Progress.WhyNot(n);
            sb.Append("\n");
            // The footer follows WhyNot: learnable mastery (trophy cost for the next rank),
            // learnable talent (point cost), "Maxed" as learned, otherwise the reason in red.
            if (nope == null && n.Prefabs != null)
            {
                int cost = Professions.TrophyCost(rank + 1);
                sb.Append("<color=#8fd07a>Click to sacrifice " + cost + " " + Professions.TrophyLabel(n)
                    + (cost == 1 ? "" : "s") + " (you have " + Professions.TrophiesHeld(n) + ")</color>");
            }
            else if (nope == null)
                sb.Append("<color=#8fd07a>Click to learn (" + n.Cost + " point" + (n.Cost == 1 ? "" : "s") + ")</color>");
            else if (nope == "Maxed") sb.Append("<color=#8fd07a>Learned</color>");
            else sb.Append("<color=#e0796a>" + nope + "</color>");
            return sb.ToString();
        }

        void DrawHud()
        {
            if (!Plugin.ShowHud.Value) return;
            // Hidden when the game HUD itself is hidden.
            if (Hud.instance == null || Hud.IsUserHidden()) return; // F9 / game HUD off
            // With an external level source there is no XP bar, only a reminder, and only while
            // points are free or pending.
            if (Progress.ExternalLevel)
            {
                if (Open || InventoryGui.IsVisible() || Menu.IsVisible()
                    || Minimap.IsOpen() || (Progress.FreePoints <= 0
                    && Progress.PendingCount == 0)) return;
                var reminder = new GUIStyle(sSmall) { alignment=TextAnchor.UpperCenter};
                reminder.normal.textColor=new Color(.95f,.85f,.6f);
                float width = 360f*s;
                // Placed by the configured HUD fractions of the screen, centred horizontally.
                GUI.Label(new Rect(Screen.width*Plugin.HudX.Value - width/2f,
                    Screen.height*Plugin.HudY.Value,width,22f*s),
                    Progress.PendingCount>0?"Telverel: <color=#ffd166><b>"+Progress.PendingCount
                    +"</b> not applied</color>  <color=#8fd07a>("+Plugin.MenuKey.Value+")</color>"
                    :"Telverel talent points: <color=#8fd07a><b>"+Progress.FreePoints+"</b></color>  <color=#8fd07a>("
                    +Plugin.MenuKey.Value+")</color>",reminder);
                return;
            }
            // The own XP strip hides behind the inventory, the menu and the map.
            if (InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen()) return;
            int level = Progress.Level;
            float w = Plugin.HudWidth.Value * s, h = 7f*s;
            float x = Screen.width * Plugin.HudX.Value - w / 2f, y = Screen.height * Plugin.HudY.Value;
            double cur = Progress.XpFor(level), next = Progress.XpFor(level + 1);
            // Full at max level. The level span is floored at 1, so the division never uses 0.
            float t = level >= Progress.MaxLevel ? 1f : (float)((Progress.Xp - cur) / Math.Max(1, next - cur));
            GUI.DrawTexture(new Rect(x - 1, y - 1, w + 2, h + 2), panel);
            GUI.DrawTexture(new Rect(x, y, w, h), bar);
            GUI.DrawTexture(new Rect(x, y, w * Mathf.Clamp01(t), h), barFill);
            var lv = new GUIStyle(sSmall) { alignment = TextAnchor.UpperRight };
            lv.normal.textColor = new Color(0.95f, 0.85f, 0.6f);
            // Pending points take priority over free ones; with neither, only the level shows.
            string alert = Progress.PendingCount > 0
                ? "  <color=#ffd166>" + Progress.PendingCount + " not applied ("
                  + Plugin.MenuKey.Value + ")</color>"
                : (Progress.FreePoints > 0 ? "  <color=#8fd07a>(" + Plugin.MenuKey.Value + ")</color>" : "");
            GUI.Label(new Rect(x - 330f*s, y - 6f*s, 324f*s, 22f*s), "Lv " + level + alert, lv);
            // Shows the ward's current and maximum value while one is up.
            if (Effects.Shield > 0f)
            {
                var shieldH = new GUIStyle(sSmall);
                shieldH.normal.textColor = new Color(.75f, .65f, 1f);
                GUI.Label(new Rect(x, y + h + 2f*s, w, 20f*s),
                    "Rune Ward " + Mathf.CeilToInt(Effects.Shield) + " / " + Mathf.RoundToInt(Effects.ShieldMax), shieldH);
            }

            float age = Time.time - Progress.PopupTime;
            // The XP gain popup shows for 2.5 seconds: fully opaque for 1.5, then fading over the
            // last second.
            if (Progress.PopupXp > 0f && age < 2.5f)
            {
                var pop = new GUIStyle(sSmall);
                pop.normal.textColor = new Color(1f, 0.85f, 0.45f, Mathf.Clamp01(2.5f - age));
                GUI.Label(new Rect(x + w + 8f*s, y - 6f*s, 160f*s, 22f*s), "+" + Progress.PopupXp.ToString("0.#") + " XP", pop);
            }
        }

        /// <summary>One creature card on the Hunting Lodge page, with its measured heights.</summary>
        sealed class LodgeCard
        {
            /// <summary>
            /// The mastery this card shows; hover reports it as the hovered talent.
            /// </summary>
            public Node Node;
            public int Rank;
            public bool Known;
            public bool Ready;
            public string Status;
            public string Perks;
            public string Name;
            /// <summary>
            /// The three heights are measured in DrawLodge's first pass and read when drawing, so
            /// the card layout and its row height agree.
            /// </summary>
            public float HeaderHeight;
            public float StatusHeight;
            public float PerksHeight;
        }
    }
}
