/*
 * A fullscreen race chooser drawn with Unity's immediate-mode GUI, plus a Harmony prefix that
 * holds back the game's pause menu while it is up. Most state is static and shared: Open, mode,
 * the back grid of a detail page, the focused card index, the guide flag and EscFrame. Update is
 * meant to run each frame, since it counts down with Time.deltaTime; it opens or closes the
 * screen, reads keyboard and gamepad input through Navigate and keeps an input-blocking canvas in
 * step with Open. OnGUI then draws either the card grid or one race's detail page in a 1920x1080
 * design space scaled to the screen. Confirming a race asks ChoiceAction whether an action is
 * offered, then Choose applies it in one of three ways: character creator, in-world pick or
 * respec.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UI = UnityEngine.UI;

namespace OriginalRaces
{
    /// <summary>
    /// Static fields hold what the static entry points and the Harmony patch must see; instance
    /// fields hold the styles, textures and prompt timer used by Update and OnGUI.
    /// </summary>
    internal class RaceMenu
    {
        /// <summary>True while the fullscreen race selector is open.</summary>
        internal static bool Open;

        /// <summary>
        /// Set only by Choose when the origin is the creator, cleared by OpenCreator; the reopen
        /// button on the new-character panel shows its name or "none".
        /// </summary>
        internal static RaceDef CreatorChoice;
        /// <summary>
        /// True from OpenCreator until CloseCreator; while the screen is closed it gates the "Race:
        /// ... (change)" button.
        /// </summary>
        private static bool creatorActive;

        /// <summary>
        /// Creator, World and Respec are grid entry points; Detail is a single race page that
        /// remembers in back which grid it came from.
        /// </summary>
        private enum Mode { Creator, World, Detail, Respec }
        private static Mode mode;
        /// <summary>
        /// Race shown on the Detail page; when null, OnGUI falls back to the current race of the
        /// back grid.
        /// </summary>
        private static RaceDef detailRace;
        /// <summary>
        /// Vertical offset of the detail scroll view, reset by ShowDetail, moved in steps by
        /// Navigate and clamped in DrawDetail.
        /// </summary>
        private static Vector2 detailScroll;
        /// <summary>
        /// A value of -1 means no countdown is running; Update starts it at 4 seconds for a player
        /// who has no race.
        /// </summary>
        private float promptDelay = -1f;

        // Card grid layout: four cards per row.
        private const int Columns = 4;
        /// <summary>
        /// Shared by the grid footer and the detail status line whenever CanChoose refuses a
        /// change.
        /// </summary>
        private const string ChangeAtStone = "Change race at Eikthyr’s Vegvisir · Shift+E";
        /// <summary>
        /// Created lazily on the first open frame, kept across scene loads, and only shown or
        /// hidden afterwards.
        /// </summary>
        private static GameObject blocker;
        /// <summary>
        /// Player object already prompted automatically, so the automatic prompt fires once per
        /// Player instance.
        /// </summary>
        private Player prompted;

        /// <summary>
        /// Frame on which Escape last closed part of this screen. The pause
        /// menu stays shut on that frame and the next.
        /// </summary>
        internal static int EscFrame = -10;

        /// <summary>
        /// Grid a Detail page returns to; it also decides which player and which current race the
        /// page and its confirm action use.
        /// </summary>
        private static Mode back = Mode.World;
        /// <summary>
        /// Index into Races.All of the highlighted card; -1 or any out-of-range value is repaired
        /// by EnsureFocus.
        /// </summary>
        private static int focus = -1;
        /// <summary>
        /// Navigate is skipped on this frame so the key press that opened the screen is not read
        /// again as navigation.
        /// </summary>
        private static int openedFrame = -1;

        /// <summary>
        /// Design resolution for all rects below; OnGUI scales by the smaller ratio and centres, so
        /// at 2560x1080 the scale is 1 and the content is shifted 320 pixels right.
        /// </summary>
        private const float W = 1920f, H = 1080f;

        /// <summary>
        /// Built once by Styles; sTitle being non-null is the "already built" flag.
        /// </summary>
        private GUIStyle sTitle, sSub, sName, sRole, sShine, sTag, sSmall, sPowerName, sPower;
        private GUIStyle sButton, sSecondary, sFoot, sHeader, sBig, sLoreBig;
        private GUIStyle sDetailName, sBadge, sCardNote, sGuide, sGuideHead;

        /// <summary>
        /// One-pixel solid textures; most shapes are drawn with tLine tinted through GUI.color.
        /// </summary>
        private Texture2D tDim, tPanel, tCard, tLine, tPortraitFrame;
        private Font font;
        private GUIStyle sFootLeft;

        // --- "How races work" guide ------------------------------------

        private static bool guideOpen;
        /// <summary>
        /// PlayerPrefs flag: 0 or missing lets OpenGrid pop the guide open; CloseGuide writes 1.
        /// </summary>
        private const string GuideSeenKey = "BraroTro.GuideSeen";

        internal const string Website =
            "https://races-guide.example/talents/";

        // --- Opening and closing -----------------------------------------

        /// <summary>Character creation always starts with a choice.</summary>
        internal static void OpenCreator()
        {
            // Cleared so every new creator session starts without a race until Choose sets one.
            CreatorChoice = null;
            creatorActive = true;
            // Goes through OpenGrid so focus and openedFrame are reset as for any other opening.
            OpenGrid(Mode.Creator);
        }

        /// <summary>
        /// Respec is used only for a loaded player who already has a race; otherwise the World grid
        /// opens, where CanChoose lets a race-less player pick freely.
        /// </summary>
        internal static void OpenRespec() => OpenGrid(
            Player.m_localPlayer != null && Effects.GetRace(Player.m_localPlayer) != null
                ? Mode.Respec
                : Mode.World);

        internal static void CloseCreator()
        {
            // Only the creator gallery, or details opened from it, are closed here.
            if (mode == Mode.Creator || (mode == Mode.Detail && back == Mode.Creator))
                Open = false;
            // Cleared in every case, so the reopen button disappears even when the screen stays
            // open in another mode.
            creatorActive = false;
        }

        /// <summary>
        /// Shared opening path for all three grids.
        /// </summary>
        private static void OpenGrid(Mode destination)
        {
            // Reset so EnsureFocus moves the highlight to the current race on the next draw or
            // input.
            focus = -1;
            mode = destination;
            openedFrame = Time.frameCount;
            Open = true;
            // Until CloseGuide stores the flag, every OpenGrid opens the guide again, even if the
            // screen was closed some other way.
            if (PlayerPrefs.GetInt(GuideSeenKey, 0) == 0)
                guideOpen = true; // Shown once automatically, to everyone.
        }

        // --- Keeping the game still while the screen is open -----------------

        /// <summary>
        /// True while Escape must not cancel character creation: the creator
        /// screen is open, or Escape was just used by this screen.
        /// </summary>
        internal static bool BlocksCreatorCancel =>
            (Open && (mode == Mode.Creator || (mode == Mode.Detail && back == Mode.Creator)))
            || Time.frameCount == EscFrame;

        /// <summary>
        /// Opens the detail page for a race and records where it came from.
        /// </summary>
        private static void ShowDetail(RaceDef r, Mode from)
        {
            detailRace = r;
            // Keeps the grid highlight on the same card after returning; a race missing from the
            // list gives -1, which EnsureFocus later repairs.
            focus = Races.All.IndexOf(r);
            detailScroll = Vector2.zero;
            back = from;
            mode = Mode.Detail;
        }

        // ------------------------------------------------------------- Update

        internal void Update()
        {
            // A non-null local player means the game world is loaded.
            Player p = Player.m_localPlayer;

            // In the world, a leftover creator screen is closed.
            if (p != null)
            {
                // Once a character exists the creator grid, or a detail page opened from it, no
                // longer applies and is closed.
                if (Open && (mode == Mode.Creator
                             || (mode == Mode.Detail && back == Mode.Creator)))
                    Open = false;

                // The menu key toggles the World grid, but it is ignored while the console is
                // visible or chat has focus.
                if (Plugin.MenuKey.Value.IsDown() && !Console.IsVisible() &&
                    (Chat.instance == null || !Chat.instance.HasFocus()))
                    if (Open) Open = false; else OpenGrid(Mode.World);

                // Automatic first prompt: a living player without a race and outside the intro
                // gets the grid after a 4 second countdown; if a condition fails mid-way, the
                // countdown keeps its remaining value.
                if (prompted != p && Effects.GetRace(p) == null && !p.InIntro() && !p.IsDead())
                {
                    if (promptDelay < 0f) promptDelay = 4f;
                    promptDelay -= Time.deltaTime;
                    if (promptDelay <= 0f)
                    {
                        // Marked before opening so the prompt does not repeat for this player,
                        // even if the grid is closed without a choice.
                        prompted = p;
                        promptDelay = -1f;
                        OpenGrid(Mode.World);
                    }
                }
            }
            else if (mode != Mode.Creator && !(mode == Mode.Detail && back == Mode.Creator))
            {
                // Close stale fullscreen state when no character is loaded.
                if (Open) Open = false;
            }

            // Input is read from the frame after opening, which keeps the opening key from acting
            // twice.
            if (Open && openedFrame != Time.frameCount)
                Navigate();

            // The blocker is toggled only when its state differs from Open, avoiding SetActive
            // calls every frame.
            if (Open && blocker == null) blocker = CreateBlocker();
            if (blocker != null && blocker.activeSelf != Open) blocker.SetActive(Open);
        }

        /// <summary>
        /// Reads this frame's key and gamepad presses and moves focus, scrolls, opens details or
        /// confirms; while the guide is open it swallows all other input.
        /// </summary>
        private void Navigate()
        {
            if (guideOpen)
            {
                if (Pressed(KeyCode.Escape, "JoyButtonB") || Pressed(KeyCode.Return, "JoyButtonA")
                    || ZInput.GetKeyDown(KeyCode.KeypadEnter, false))
                {
                    // Any key that closes the guide also records EscFrame, so the pause menu and
                    // creator cancel ignore that press too.
                    EscFrame = Time.frameCount;
                    CloseGuide();
                }
                return;
            }

            // Escape on a detail page only returns to its grid; on a grid it closes the whole
            // screen.
            if (Pressed(KeyCode.Escape, "JoyButtonB"))
            {
                EscFrame = Time.frameCount;
                if (mode == Mode.Detail) mode = back; // Inspecting never replaces choosing the race.
                else Open = false;
                return;
            }

            bool up = Pressed(KeyCode.UpArrow, "JoyDPadUp");
            bool down = Pressed(KeyCode.DownArrow, "JoyDPadDown");
            bool confirm = Pressed(KeyCode.Return, "JoyButtonA")
                || ZInput.GetKeyDown(KeyCode.KeypadEnter, false);

            // Up and Down scroll the detail page by 96 design units per press; DrawDetail clamps
            // the result to the content height.
            if (mode == Mode.Detail)
            {
                if (up) detailScroll.y -= 96f;
                if (down) detailScroll.y += 96f;
                // Enter confirms only when ChoiceAction offers an action, the same check that
                // decides whether DrawDetail shows the confirm button.
                if (confirm && detailRace != null)
                {
                    Player p = ScreenPlayer(back);
                    if (ChoiceAction(back, p, CurrentOf(back, p), detailRace, out _) != null)
                        Choose(p, detailRace, back);
                }
                return;
            }

            // With no races there is nothing to focus, and Races.All[focus] below would fail.
            if (Races.All.Count == 0) return;
            EnsureFocus(CurrentOf(mode, ScreenPlayer(mode)));
            // Left and right stay within a row; right also stops at the last card of a short row.
            if (Pressed(KeyCode.LeftArrow, "JoyDPadLeft") && focus % Columns > 0) focus--;
            if (Pressed(KeyCode.RightArrow, "JoyDPadRight") && focus % Columns < (Columns - 1)
                && focus + 1 < Races.All.Count) focus++;
            // With 8 races and focus 5 (row 1, column 1), Up gives 1 and Down stays put because 9
            // is past the last index.
            if (up && focus >= Columns) focus -= Columns;
            if (down && focus + Columns < Races.All.Count) focus += Columns;
            if (confirm) ShowDetail(Races.All[focus], mode);
        }

        /// <summary>
        /// True when either the keyboard key or the named gamepad button went down this frame.
        /// </summary>
        private static bool Pressed(KeyCode key, string gamepad) =>
            ZInput.GetKeyDown(key, false) || ZInput.GetButtonDown(gamepad);

        /// <summary>
        /// Leaves a valid focus alone; otherwise moves it to the current race, or to card 0 when
        /// there is none or it is not in the list.
        /// </summary>
        private static void EnsureFocus(RaceDef current)
        {
            if (focus < 0 || focus >= Races.All.Count)
                focus = Mathf.Max(0, Races.All.IndexOf(current));
        }

        /// <summary>
        /// Builds a screen-space overlay canvas with a very high sorting order and a fully
        /// transparent, raycast-target image stretched over the whole screen, so pointer raycasts
        /// hit it instead of uGUI elements on lower canvases.
        /// </summary>
        private static GameObject CreateBlocker()
        {
            GameObject go = new GameObject("RotR_RaceScreenBlocker");
            UnityEngine.Object.DontDestroyOnLoad(go);
            Canvas canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 30000;
            go.AddComponent<UI.GraphicRaycaster>();

            UI.Image img = new GameObject("Catcher").AddComponent<UI.Image>();
            img.transform.SetParent(go.transform, false);
            img.color = new Color(0, 0, 0, 0);
            img.raycastTarget = true;
            RectTransform rt = img.rectTransform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            // Starts hidden; Update matches its active state to Open.
            go.SetActive(false);
            return go;
        }

        // ----------------------------------------------------------- OnGUI

        private static Texture2D Solid(Color c)
        {
            // One-pixel texture of a flat colour; HideAndDontSave keeps it out of the hierarchy
            // and out of scene saving and unloading.
            Texture2D t = new Texture2D(1, 1);
            t.hideFlags = HideFlags.HideAndDontSave;
            t.SetPixel(0, 0, c);
            t.Apply();
            return t;
        }

        /// <summary>
        /// Builds every style and texture on first use; it reads GUI.skin, so it must run inside
        /// OnGUI.
        /// </summary>
        private void Styles()
        {
            if (sTitle != null) return;

            // Prefers the bold serif font from the game's loaded fonts, then any variant with the
            // same prefix; if neither is found, styles keep the skin's font.
            font = Resources.FindObjectsOfTypeAll<Font>()
                .FirstOrDefault(f => f != null && f.name.StartsWith("AveriaSerifLibre-Bold"));
            if (font == null)
                font = Resources.FindObjectsOfTypeAll<Font>()
                    .FirstOrDefault(f => f != null && f.name.StartsWith("AveriaSerif"));

            tDim       = Solid(new Color(0.035f, 0.032f, 0.028f, 0.97f));
            tPanel     = Solid(new Color(0.11f, 0.09f, 0.07f, 0.97f));
            // Nearly matte fill; accent lives in the borders.
            tCard      = Solid(new Color(0.115f, 0.112f, 0.105f));
            tLine      = Solid(Color.white);
            tPortraitFrame = Solid(new Color(0f, 0f, 0f, 0.6f));

            Color gold = new Color(0.95f, 0.82f, 0.55f);
            Color cream = new Color(0.96f, 0.91f, 0.81f);
            Color muted = new Color(0.88f, 0.84f, 0.77f);

            // Local factory for label styles; only styles marked display get the serif font.
            GUIStyle S(int size, FontStyle fs, Color color, TextAnchor a, bool wrap, bool display)
            {
                GUIStyle s = new GUIStyle(GUI.skin.label)
                {
                    fontSize = size, fontStyle = fs, alignment = a, wordWrap = wrap,
                    richText = true, clipping = TextClipping.Clip
                };
                if (display && font != null) s.font = font;
                s.normal.textColor = color;
                return s;
            }

            sTitle    = S(46, FontStyle.Bold,   gold,  TextAnchor.MiddleCenter, true, true);
            sSub      = S(20, FontStyle.Normal, muted, TextAnchor.MiddleCenter, true, false);
            sName     = S(29, FontStyle.Bold,   cream, TextAnchor.UpperLeft, true, true);
            sDetailName = S(42, FontStyle.Bold, cream, TextAnchor.UpperLeft, true, true);
            sRole     = S(18, FontStyle.Bold,   cream, TextAnchor.UpperLeft, true, false);
            sShine    = S(17, FontStyle.Normal, muted, TextAnchor.UpperLeft, true, false);
            sTag      = S(19, FontStyle.Italic, muted, TextAnchor.UpperLeft, true, false);
            sSmall    = S(17, FontStyle.Normal, cream, TextAnchor.UpperLeft, true, false);
            sCardNote = S(15, FontStyle.Normal, muted, TextAnchor.UpperLeft, true, false);
            sBadge    = S(16, FontStyle.Bold, gold, TextAnchor.MiddleCenter, false, false);
            sPowerName = S(19, FontStyle.Bold, gold, TextAnchor.UpperLeft, true, false);
            sPower    = S(17, FontStyle.Normal, muted, TextAnchor.UpperLeft, true, false);
            sFoot     = S(18, FontStyle.Normal, muted, TextAnchor.MiddleCenter, true, false);
            sFootLeft = S(18, FontStyle.Italic, muted, TextAnchor.MiddleLeft, false, false);
            sGuide    = S(20, FontStyle.Normal, cream, TextAnchor.UpperLeft, true, false);
            sGuideHead = S(21, FontStyle.Bold, new Color(0.98f, 0.82f, 0.55f), TextAnchor.UpperLeft, true, false);
            sHeader   = S(22, FontStyle.Bold,   gold,  TextAnchor.UpperLeft, true, false);
            sBig      = S(19, FontStyle.Normal, cream, TextAnchor.UpperLeft, true, false);
            sLoreBig  = S(18, FontStyle.Italic, muted, TextAnchor.UpperLeft, true, false);

            // An empty border keeps the flat one-pixel backgrounds stretched without nine-slicing.
            sButton = new GUIStyle(GUI.skin.button)
            {
                fontSize = 18,
                fontStyle = FontStyle.Bold,
                border = new RectOffset()
            };
            sButton.normal.background = Solid(new Color(0.87f, 0.66f, 0.36f));
            sButton.hover.background = Solid(new Color(0.99f, 0.78f, 0.49f));
            sButton.active.background = Solid(new Color(0.75f, 0.54f, 0.28f));
            sButton.normal.textColor = sButton.hover.textColor = sButton.active.textColor =
                new Color(0.15f, 0.1f, 0.06f);

            // Copies the primary button's size and layout and swaps only its colours.
            sSecondary = new GUIStyle(sButton);
            sSecondary.normal.background = Solid(new Color(0.22f, 0.2f, 0.17f));
            sSecondary.hover.background = Solid(new Color(0.34f, 0.28f, 0.21f));
            sSecondary.active.background = Solid(new Color(0.28f, 0.23f, 0.17f));
            sSecondary.normal.textColor = sSecondary.hover.textColor =
                sSecondary.active.textColor = cream;
        }

        /// <summary>
        /// Returns RGB hex without alpha or '#', so callers add the '#' inside rich-text color
        /// tags.
        /// </summary>
        private static string Hex(Color c) => ColorUtility.ToHtmlStringRGB(c);

        // On the creation screen the preview character stands in for the player.
        private Player ScreenPlayer(Mode m) => m == Mode.Creator ? Patches.PreviewPlayer() : Player.m_localPlayer;

        /// <summary>
        /// On the creator the stored CreatorChoice counts as current, not any race held by the
        /// preview character.
        /// </summary>
        private RaceDef CurrentOf(Mode m, Player p) => m == Mode.Creator ? CreatorChoice : Effects.GetRace(p);

        /// <summary>May a different race be chosen right now?</summary>
        private static bool CanChoose(Mode m, RaceDef current)
        {
            // Creator and respec always allow picking; respec eligibility itself is checked later
            // by ChoiceAction.
            if (m == Mode.Creator || m == Mode.Respec)
                return true;
            // In the world a change is possible only for a player without a race, or when the
            // config allows changes.
            return current == null || Plugin.AllowRaceChange.Value;
        }

        /// <summary>
        /// Draws the screen each GUI event; while closed it only draws the creator reopen button.
        /// </summary>
        internal void OnGUI()
        {
            if (!Open)
            {
                // On the new-character panel, a button reopens the chooser.
                FejdStartup fs = FejdStartup.instance;
                if (creatorActive && Player.m_localPlayer == null &&
                    fs != null && fs.m_newCharacterPanel != null && fs.m_newCharacterPanel.activeInHierarchy)
                {
                    Styles();
                    // Scaled by screen height alone; at 1440 pixels high the scale is about 1.33,
                    // giving a centred button about 533 pixels wide.
                    float scale = Screen.height / H;
                    Rect r = new Rect(Screen.width / 2f - 200f * scale, 14f * scale, 400f * scale, 44f * scale);
                    // sButton is shared with the grid, so its font size is restored after this
                    // one-off larger button.
                    int sizeBefore = sButton.fontSize;
                    sButton.fontSize = Mathf.RoundToInt(20f * scale);
                    if (GUI.Button(r, "Race: " + (CreatorChoice != null ? CreatorChoice.Name : "none")
                        + "  (change)", sButton)) OpenGrid(Mode.Creator);
                    sButton.fontSize = sizeBefore;
                }
                return;
            }

            Styles();
            GUI.depth = -2000;
            // Letterboxing: at 1920x1200 the scale is min(1, 1.11) = 1 and the content is moved 60
            // pixels down; the dim texture is drawn first in raw screen pixels so it fills the
            // bars too.
            float k = Mathf.Min(Screen.width / W, Screen.height / H);
            float ox = (Screen.width - W * k) / 2f, oy = (Screen.height - H * k) / 2f;
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), tDim);
            Matrix4x4 old = GUI.matrix;
            GUI.matrix = Matrix4x4.TRS(new Vector3(ox, oy, 0f), Quaternion.identity, new Vector3(k, k, 1f));

            if (mode == Mode.Detail)
            {
                Player p = ScreenPlayer(back);
                // With no detail race and no current race there is nothing to show, so the page
                // drops back to its grid, or to World if back is itself Detail, and the grid is
                // drawn this frame.
                RaceDef r = detailRace ?? CurrentOf(back, p);
                if (r != null) { DrawDetail(p, r); GUI.matrix = old; return; }
                mode = back == Mode.Detail ? Mode.World : back;
            }
            DrawCards();
            GUI.matrix = old;
        }

        // --------------------------------------------------------- Card grid

        private void DrawCards()
        {
            // Mode is read once because a card click can switch to Detail mid-loop, and the rest
            // of the grid keeps the mode it started with.
            Mode m = mode;
            RaceDef current = CurrentOf(m, ScreenPlayer(m));
            EnsureFocus(current);

            const float sidePad = 31f, gap = 17f;
            const float cardY = 125f;

            // Design-space header comes first.
            GUI.Label(new Rect(0f, 13f, W, 62f), m == Mode.Respec ? "Be reborn" : "Choose your people", sTitle);
            string sub = m == Mode.Respec ? "Preview a race to see the cost of changing."
                : (current == null ? "Explore the eight peoples and find your playstyle."
                                  : "Select a portrait to preview a race.");
            GUI.Label(new Rect(0f, 76f, W, 30f), sub, sSub);

            // The floating guide covers this area, so nothing behind it answers clicks.
            bool wasEnabled = GUI.enabled;
            GUI.enabled = !guideOpen;

            // Rows are the ceiling of races over four; rows split 831 units of height, so 8 races
            // give 2 rows of (831 - 17) / 2 = 407 units each.
            int cardRows = Mathf.Max(1, (Races.All.Count + Columns - 1) / Columns);
            float cardH = (831f - (cardRows - 1) * gap) / cardRows;
            // Four cards of 451.75 plus three 17-unit gaps and the 31-unit left pad end at 1889,
            // leaving the same 31 units on the right.
            float cardW = 451.75f;
            for (int i = 0; i < Races.All.Count; i++)
            {
                RaceDef race = Races.All[i];
                int col = i % Columns, row = i / Columns;
                Rect r = new Rect(sidePad + col * (cardW + gap), cardY + row * (cardH + gap), cardW, cardH);
                // A click anywhere on a card opens its details with the grid's mode as the way
                // back.
                if (Card(r, race, race == current, i == focus)) ShowDetail(race, m);
            }

            // Hints follow the active input device; the change-at-stone text is prepended whenever
            // a pick is not allowed here.
            string foot = ZInput.IsGamepadActive() ? "D-pad Browse     A Preview     B Close"
                : "Arrow keys Browse     Enter Preview     Esc Close";
            if (!CanChoose(m, current))
                foot = ChangeAtStone + "     |     " + foot;
            GUI.Label(new Rect(40f, 971f, W - 80f, 34f), foot, sFoot);
            string close = m == Mode.Respec ? "Cancel" : (current == null ? "Decide later" : "Close");
            // The label depends on context, but each variant simply closes the screen without a
            // choice.
            if (GUI.Button(new Rect(855f, 1015f, 210f, 43f), close, sSecondary)) Open = false;
            GUI.Label(new Rect(40f, 1015f, 790f, 43f), "Balanced for Hard difficulty (World modifiers)", sFootLeft);
            if (GUI.Button(new Rect(1630f, 1015f, 250f, 43f), "How races work", sSecondary)) guideOpen = true;
            if (GUI.Button(new Rect(1368f, 1015f, 250f, 43f), "Learn more online  ▸", sSecondary))
                Application.OpenURL(Website + (current != null ? "#" + current.Id : ""));
            // Restored before the guide is drawn so its own button still answers clicks.
            GUI.enabled = wasEnabled;

            // Drawn last so it lies over the disabled grid.
            if (guideOpen) DrawGuide();
        }

        /// <summary>
        /// Closes the guide and saves the seen flag at once, so it does not pop up again on later
        /// openings.
        /// </summary>
        private static void CloseGuide()
        {
            guideOpen = false;
            PlayerPrefs.SetInt(GuideSeenKey, 1);
            PlayerPrefs.Save();
        }

        private void DrawGuide()
        {
            // The shaded overlay dims the grid behind the floating guide.
            Fill(new Rect(0f, 0f, W, H), new Color(0f, 0f, 0f, 0.55f));
            Rect box = new Rect(460f, 210f, 1000f, 660f);
            Frame(box, new Color(0.98f, 0.7f, 0.35f), true, 2f);
            GUI.Label(new Rect(box.x, box.y + 22f, box.width, 50f), "How races work", sTitle);

            float x = box.x + 48f, w = box.width - 96f;
            float y = box.y + 92f;
            // Each item is a bold head and a wrapped body; y moves down by 30 plus the body height
            // plus 18 so items never overlap.
            void Item(string head, string body)
            {
                GUI.Label(new Rect(x, y, w, 28f), head, sGuideHead);
                float h = sGuide.CalcHeight(new GUIContent(body), w);
                GUI.Label(new Rect(x, y + 30f, w, h), body, sGuide);
                y += 30f + h + 18f;
            }
            Item("Made for Hard difficulty",
                "Races and talents make you noticeably stronger, so Telverel is balanced for Valheim's Hard combat setting (World modifiers). On Normal the game will feel easier than intended.");

            Item("Changing race later",
                "Your first change at Eikthyr's Vegvisir (Shift+E) is free. After that, every boss you were near when it died earns one more change, and going back to a race you already played costs "
                + Respec.ReturnCost + " coins.");

            Item("Your talents go with your race",
                "With Telverel Talents, every race keeps its own level and talents. Changing race swaps your talents with it, and switching back brings them back. On the talent screen (K), the arrows next to your race's name show every race's talents, so you can plan a change.");

            Item("Try more than one",
                "You can also make a second character: one race for the early game and another for the late game, or any mix you like. Explore the mods as you feel is right. There are no wrong choices.");

            if (GUI.Button(new Rect(855f, box.yMax - 66f, 210f, 43f), "Got it", sButton))
                CloseGuide();
        }

        /// <summary>Double border: soft accent glow outside, solid inside.</summary>
        private void Frame(Rect r, Color accent, bool strong, float border)
        {
            // Stepped, brighter glow so cards stand out on dark ground.
            for (int i = 5; i >= 1; i--)
            {
                // Five glow rings: the outermost (i = 5) spreads 15 units at a fifth of the alpha,
                // the innermost spreads 3 at full alpha, so a strong frame fades from 0.09 down to
                // 0.018.
                float spread = i * 3f;
                float k = (6 - i) / 5f;
                GUI.color = new Color(accent.r, accent.g, accent.b,
                    (strong ? 0.09f : 0.05f) * k);
                GUI.DrawTexture(new Rect(r.x - spread, r.y - spread,
                    r.width + 2f * spread, r.height + 2f * spread), tLine);
            }
            // Solid border first, then the panel covers all but its outer edge, leaving a border
            // of the given width.
            GUI.color = strong ? accent
                : new Color(accent.r * 0.85f, accent.g * 0.85f, accent.b * 0.85f, 0.95f);
            GUI.DrawTexture(new Rect(r.x - border, r.y - border,
                r.width + 2f * border, r.height + 2f * border), tLine);

            GUI.color = Color.white;
            GUI.DrawTexture(r, tPanel);
            // A faint accent wash over the panel fill.
            GUI.color = new Color(accent.r, accent.g, accent.b, 0.09f);
            GUI.DrawTexture(r, tLine);

            // Vertical glow from header into card.
            for (int i = 0; i < 32; i++)
            {
                // 32 strips of shrinking height, each at 0.0075 alpha, build up about 0.21 alpha
                // at the top edge and fade down over at most 200 units.
                float f = (32 - i) / 32f;
                GUI.color = new Color(accent.r, accent.g, accent.b, 0.0075f);
                GUI.DrawTexture(new Rect(r.x, r.y, r.width, Mathf.Min(r.height, 200f) * f), tLine);
            }
            GUI.color = Color.white;
        }

        /// <summary>Thin accent rule spanning the given width.</summary>
        private void Rule(float x, float y, float w, Color accent, float alpha = 0.55f)
        {
            GUI.color = new Color(accent.r, accent.g, accent.b, alpha);
            GUI.DrawTexture(new Rect(x, y, w, 1f), tLine);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Draws one race card and returns true when the card or its Details button was clicked
        /// this event.
        /// </summary>
        private bool Card(Rect rect, RaceDef race, bool current, bool focused)
        {
            // The race accent is lifted 25% toward white so it reads on the dark card.
            Color accent = Color.Lerp(race.Accent, Color.white, 0.25f);
            bool hover = rect.Contains(Event.current.mousePosition);
            // Never use selection blue/purple at any point in the menu.
            Color border = focused ? new Color(0.98f, 0.82f, 0.55f)
                : hover ? accent : Color.Lerp(accent, new Color(0.15f, 0.14f, 0.13f), 0.52f);

            if (focused || hover)
            {
                // Glow rings at 12, 10, 8, 6 and 4 units out, alpha from 0.04 outside to 0.24
                // inside (0.14 at 8), raised by 1.2 when hovered.
                float strength = hover ? 1.2f : 1f;
                for (int i = 12; i >= 4; i -= 2)
                    Fill(Expand(rect, i), new Color(1f, 0.66f, 0.23f,
                        strength * Mathf.Lerp(0.04f, 0.24f, (12f - i) / 8f)));
            }
            // The border is a filled rect behind the card fill, 3 units thick when focused and 1
            // otherwise.
            Fill(Expand(rect, focused ? 3f : 1f), border);
            GUI.DrawTexture(rect, tCard);

            // --- Hero portrait ---
            const float pad = 17f;
            float lx = rect.x + pad, fullW = rect.width - 2f * pad;
            Rect art = new Rect(lx, rect.y + pad, 204f, 204f);
            // A one-unit accent frame is drawn behind the portrait even when no portrait texture
            // exists.
            Fill(new Rect(art.x - 1f, art.y - 1f, 206f, 206f), accent);
            Texture2D portrait = Portraits.Get(race.Id);
            if (portrait != null) GUI.DrawTexture(art, portrait, ScaleMode.ScaleAndCrop);
            if (current)
            {
                Rect badge = new Rect(art.x + 7f, art.yMax - 36f, 128f, 28f);
                Fill(badge, new Color(0.07f, 0.06f, 0.04f, 0.95f));
                GUI.Label(badge, "Current race", sBadge);
            }

            // --- Right column: name, role and traits ---
            float textX = art.xMax + 16f;
            float textW = rect.xMax - pad - textX;
            float y = rect.y + pad;

            // The name is shrunk as a whole line so it never wraps beside the portrait.
            y = CardText(textX, y, textW, race.Name, FitWidth(sName, race.Name, textW, wholeLine: true)) + 5f;
            y = CardText(textX, y, textW, race.Role, sRole) + 12f;

            // Chosen traits first, then the remaining bonus lines, shortened.
            List<string> bonus = Plugin.BonusLines(race);
            // Up to three chosen traits come first, then the rest in list order; Except also drops
            // repeated lines, and shortening happens after this comparison.
            List<string> lines = CardTraits(race, bonus).ToList();
            List<string> traits = lines.Concat(bonus.Except(lines))
                .Select(CardShort).ToList();

            // Shrink the font until the first three traits fit beside the portrait.
            int slot = 0;
            GUIStyle traitStyle = sSmall;
            int startSize = sSmall.fontSize > 0 ? sSmall.fontSize : 14;
            // Tries the trait font from its size down by two points (17, 16, 15, never below 12)
            // until three traits plus room for the "more" note fit above the portrait bottom; if
            // none fits, the smallest tried is used.
            for (int size = startSize; size >= Mathf.Max(12, startSize - 2); size--)
            {
                traitStyle = new GUIStyle(sSmall) { fontSize = size };
                float used = traits.Take(3).Sum(t => traitStyle.CalcHeight(new GUIContent(t), textW) + 2f)
                    + (traits.Count > 3 ? 22f : 0f);
                if (y + used <= art.yMax) break;
            }
            // Places traits while each one, plus 22 units kept for the note when more follow,
            // still fits above the portrait bottom.
            foreach (string t in traits)
            {
                float h = traitStyle.CalcHeight(new GUIContent(t), textW);
                float more = slot + 1 < traits.Count ? 22f : 0f;
                if (y + h + more > art.yMax) break;
                y = CardText(textX, y, textW, t, traitStyle) + 2f;
                slot++;
            }
            // Lines that did not fit are counted in a note pointing to the details page.
            if (slot < traits.Count)
                GUI.Label(new Rect(textX, y, textW, 22f), "+" + (traits.Count - slot) + " more in Details", sCardNote);

            // --- Racial power ---
            float powerY = art.yMax + 19f;
            Rule(lx, powerY - 6f, fullW, accent, 0.48f);
            Texture2D powerIcon = Portraits.PowerTexture(race.Power);
            if (powerIcon != null)
                GUI.DrawTexture(new Rect(lx, powerY + 2f, 42f, 42f), powerIcon, ScaleMode.ScaleToFit);
            float powerX = powerIcon != null ? lx + 52f : lx;
            float powerW = rect.xMax - pad - powerX;
            // Races without a cooldown show "Automatic" instead of the power key and time.
            string cooldown = race.Cooldown > 0f
                ? Plugin.PowerKey.Value + " · " + Effects.FormatTime(Plugin.Cooldown(race))
                : "Automatic";
            // The cooldown text is measured first so the power name gets the rest of the row and
            // the cooldown sits right-aligned after it.
            float cooldownW = sCardNote.CalcSize(new GUIContent(cooldown)).x + 8f;
            CardText(powerX, powerY, powerW - cooldownW, race.PowerName, sPowerName);
            CardText(powerX + powerW - cooldownW + 8f, powerY + 3f, cooldownW, cooldown, sCardNote);
            CardText(powerX, powerY + 25f, powerW, PowerSummary(race.Power), sPower);
            // Pinned at a fixed offset from the card bottom whatever the trait column used.
            CardText(lx, rect.yMax - 97f, fullW, "Shines · " + race.Shines, sCardNote);

            Rect btn = new Rect(rect.xMax - pad - 130f, rect.yMax - pad - 38f, 130f, 38f);
            // The homeland line appears only when homeland bonuses are enabled, in the space left
            // of the Details button.
            if (Plugin.HomelandBonuses.Value)
                GUI.Label(new Rect(lx, btn.y + 7f, btn.x - lx - 12f, 26f),
                    "Home · " + Homeland.Of(race).Name, sSmall);
            bool clicked = GUI.Button(btn, "Details", sSecondary);
            // An invisible button over the whole card makes any click on it count, not only clicks
            // on Details.
            clicked |= GUI.Button(rect, GUIContent.none, GUIStyle.none);
            return clicked;
        }

        /// <summary>
        /// Grows a rect by the amount on every side: 100x50 expanded by 3 becomes 106x56, moved 3
        /// up and left.
        /// </summary>
        private static Rect Expand(Rect rect, float amount)
            => new Rect(rect.x - amount, rect.y - amount, rect.width + 2f * amount, rect.height + 2f * amount);

        /// <summary>
        /// Tints the white texture and resets GUI.color so later drawing is not tinted.
        /// </summary>
        private void Fill(Rect rect, Color color)
        {
            GUI.color = color;
            GUI.DrawTexture(rect, tLine);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Lines mentioning light slots are cut right after that phrase with a short note added;
        /// others lose two fixed parentheticals.
        /// </summary>
        private static string CardShort(string line)
        {
            if (line.Contains("light slots"))
                return line.Substring(0, line.IndexOf("light slots") + "light slots".Length) + " (lighter items)";
            return line.Replace(" (Cold until then)", "").Replace(" (costs HP)", "");
        }

        /// <summary>
        /// With wholeLine the full text must fit on one line; otherwise only the longest word must,
        /// since wrapping handles the rest.
        /// </summary>
        private static GUIStyle FitWidth(GUIStyle style, string text, float width, bool wholeLine = false)
        {
            string longest = wholeLine ? text ?? ""
                : (text ?? "").Split(' ').OrderByDescending(w => w.Length).FirstOrDefault() ?? "";
            // Returns the original style when it already fits, so no copy is made.
            if (style.CalcSize(new GUIContent(longest)).x <= width) return style;
            GUIStyle smaller = new GUIStyle(style);
            // Shrinks a copy one point at a time, starting from 24 when the size is unset, and
            // stops at 13 even if the text is still too wide.
            for (int size = style.fontSize > 0 ? style.fontSize : 24; size > 12; size--)
            {
                smaller.fontSize = size;
                if (smaller.CalcSize(new GUIContent(longest)).x <= width) break;
            }
            return smaller;
        }

        /// <summary>
        /// Draws a wrapped label at its measured height and returns the y just below it, for
        /// stacking.
        /// </summary>
        private static float CardText(float x, float y, float width, string text, GUIStyle style)
        {
            GUIContent content = new GUIContent(text);
            float height = style.CalcHeight(content, width);
            GUI.Label(new Rect(x, y, width, height), content, style);
            return y + height;
        }

        /// <summary>Compact per-race trait set for the card (up to three lines).</summary>
        private static IEnumerable<string> CardTraits(RaceDef race, List<string> lines)
        {
            // Per-race filters choose the card's traits; results keep the bonus list order, not
            // the order of the conditions, and unknown ids take the first three lines.
            switch (race.Id)
            {
                case "ashkin":
                    return lines.Where(line => line.Contains("resistance")
                        || line.EndsWith(Races.SkillName(race.Skill1))
                        || line.EndsWith(Races.SkillName(race.Skill2))).Take(3);
                case "wildwood":
                    return lines.Where(line => line.Contains("health regen")
                        || line.EndsWith(Races.SkillName(race.Skill1))
                        || line.EndsWith("damage to animals")).Take(3);
                case "runeblood":
                    return lines.Where(line => line.Contains("base health")
                        || line.EndsWith(Races.SkillName(race.Skill1))
                        || line.EndsWith("eitr from food")).Take(3);
                case "hearthfolk":
                    return lines.Where(line => line.EndsWith(Races.SkillName(race.Skill2))
                        || line.EndsWith("stamina for tools") || line.Contains("trades")).Take(3);
                case "dwegir":
                    return lines.Where(line => line.EndsWith(Races.SkillName(race.Skill1))
                        || line.EndsWith("durability on crafts") || line.Contains("light slots")).Take(3);
                case "berserkir":
                    return lines.Where(line => line.StartsWith("Heavy armor") || line.StartsWith("Axes")
                        || line == "No trinkets").Take(3);
                default:
                    return lines.Take(3);
            }
        }

        /// <summary>
        /// Short one-line power text for cards; any other kind gets an empty string.
        /// </summary>
        private static string PowerSummary(PowerKind power)
        {
            switch (power)
            {
                case PowerKind.GlacierSkin: return "Gain armor and resist physical damage.";
                case PowerKind.CinderBurst: return "Stagger foes, set them alight, then fight with fire fists.";
                case PowerKind.Bogveil: return "Move near-silently and slip past enemies.";
                case PowerKind.Beastcall: return "Call nearby animals to fight beside you.";
                case PowerKind.RuneSight: return "Reveal the map and clear nearby mist.";
                case PowerKind.Hearthsong: return "Heal yourself and nearby allies.";
                case PowerKind.DeepDelve: return "Deal more pickaxe damage, carry more and upgrade better at the Forge of Potential.";
                case PowerKind.BerserkirRage: return "Survive lethal blows during Rage. Attacks cost health.";
                default: return "";
            }
        }

        // ------------------------------------------------------------ Detail

        private void DrawDetail(Player p, RaceDef r)
        {
            // Draws the scrollable detail page, the status line and the action buttons.
            Rect panel = new Rect(150f, 45f, 1620f, 990f);
            Frame(panel, r.Accent, true, 3f);

            // The viewport leaves 96 units at the bottom for the status line and buttons.
            Rect viewport = new Rect(panel.x + 12f, panel.y + 10f,
                panel.width - 24f, panel.height - 106f);
            float contentWidth = viewport.width - 20f;
            Matrix4x4 old = GUI.matrix;
            // Measuring pass: the layout is drawn far off screen only to learn its height, then
            // drawn for real inside the scroll view; both passes must lay out identically.
            GUI.matrix = old * Matrix4x4.Translate(new Vector3(100000f, 0f, 0f));
            float contentHeight = Mathf.Max(viewport.height,
                DetailLayout(p, r, contentWidth) + 18f);
            GUI.matrix = old;
            // Clamps scrolling from Navigate; when content fits, the range is zero.
            detailScroll.y = Mathf.Clamp(detailScroll.y, 0f, contentHeight - viewport.height);
            detailScroll = GUI.BeginScrollView(viewport, detailScroll,
                new Rect(0, 0, contentWidth, contentHeight), false, true);
            DetailLayout(p, r, contentWidth);
            GUI.EndScrollView();

            // Status and action come from the same ChoiceAction used by Enter in Navigate.
            string action = ChoiceAction(back, p, CurrentOf(back, p), r, out string status);
            float actionY = panel.yMax - 86f;
            Rule(panel.x + 26f, actionY, panel.width - 52f, r.Accent, 0.55f);
            GUI.Label(new Rect(panel.x + 26f, actionY + 7f, panel.width - 52f, 28f), status, sFoot);

            bool gamepad = ZInput.IsGamepadActive();
            // The scroll hint is shown only when the content overflows the viewport.
            if (contentHeight > viewport.height)
                GUI.Label(new Rect(panel.x + 286f, actionY + 40f, panel.width - 660f, 30f),
                    gamepad ? "D-pad Up/Down Scroll" : "Up/Down or mouse wheel to scroll", sFoot);

            float buttonY = actionY + 37f;
            if (GUI.Button(new Rect(panel.x + 26f, buttonY, 250f, 39f),
                gamepad ? "B  Back to all races" : "Esc  Back to all races", sSecondary))
            {
                // Returning here skips the other buttons for this frame since the page is gone.
                mode = back;
                return;
            }
            if (GUI.Button(new Rect(panel.xMax - 366f - 12f - 250f, buttonY, 250f, 39f),
                "This race online  ▸", sSecondary))
                Application.OpenURL(Website + "#" + r.Id);
            if (action != null)
            {
                // The confirm button exists only when an action is offered.
                if (GUI.Button(new Rect(panel.xMax - 366f, buttonY, 340f, 39f),
                    (gamepad ? "A  " : "Enter  ") + action, sButton))
                    Choose(p, r, back);
            }
        }

        /// <summary>What confirmation does this details screen currently offer?</summary>
        private static string ChoiceAction(Mode origin, Player p, RaceDef current, RaceDef race, out string status)
        {
            // Checks run in order: already the current race, not allowed here, no player outside
            // the creator (no action and an empty status), then respec eligibility.
            status = "";
            if (race == current)
            {
                status = "Current race · " + race.Name;
                return null;
            }
            if (!CanChoose(origin, current))
            {
                status = ChangeAtStone;
                return null;
            }
            if (origin != Mode.Creator && p == null) return null;

            if (origin == Mode.Respec)
            {
                status = Respec.EligibilityFor(p, race, out bool eligible);
                if (!eligible)
                    return null;
                // A respec back to an earlier race is labelled with the return cost instead of
                // "Become".
                return Respec.IsReturn(p, race) ? "Return · " + Respec.ReturnCost : "Become " + race.Name;
            }
            return "Choose " + race.Name;
        }

        /// <summary>
        /// Lays out the detail content from y = 0 and returns its height; it runs twice per frame,
        /// and it sets sectionAccent before any Section call.
        /// </summary>
        private float DetailLayout(Player p, RaceDef r, float width)
        {
            Rect area = new Rect(0f, 0f, width, 0f);
            RaceDef current = CurrentOf(back, p);
            // Live numbers appear only when the page shows the local player's own current race
            // outside the creator.
            bool showLive = back != Mode.Creator && p != null
                && p == Player.m_localPlayer && r == current;
            Color accent = Color.Lerp(r.Accent, Color.white, 0.35f);
            sectionAccent = accent;

            const float pad = 32f, innerGap = 48f;
            // The left column takes 40% of the width: content 1576 units wide gives half = 630.4
            // and colW = 582.4, leaving 222.4 for the name column beside the 340 portrait.
            float half = area.width * 0.4f;
            float colW = half - innerGap;

            float y = area.y + 26f;
            Texture2D art = Portraits.Get(r.Id);
            GUI.DrawTexture(new Rect(area.x + pad - 3f, y - 3f, 346f, 346f), tPortraitFrame);
            if (art != null)
                GUI.DrawTexture(new Rect(area.x + pad, y, 340f, 340f), art, ScaleMode.ScaleAndCrop);
            GUI.color = accent;
            GUI.DrawTexture(new Rect(area.x + pad - 3f, y + 340f + 2f, 346f, 3f), tLine);
            GUI.color = Color.white;

            float x = area.x + pad + 340f + 20f, wd = colW - 340f - 20f, ly = y;
            GUIContent nameContent = new GUIContent(r.Name);
            GUIStyle detailNameStyle = FitWidth(sDetailName, r.Name, wd);
            float h = detailNameStyle.CalcHeight(nameContent, wd);
            GUI.Label(new Rect(x, ly, wd, h), nameContent, detailNameStyle); ly += h + 2f;
            if (r == current)
            {
                GUI.Label(new Rect(x, ly, wd, 22f), "Current race", sSmall);
                ly += 26f;
            }
            GUIContent tc = new GUIContent(r.Tagline);
            h = sTag.CalcHeight(tc, wd);
            GUI.Label(new Rect(x, ly, wd, h), tc, sTag); ly += h + 10f;

            // Accent rule beneath the tagline.
            Rule(x, ly, wd, accent, 0.55f); ly += 8f;

            GUIContent bodyC = new GUIContent("<b>Shines</b>\n" + r.Shines);
            h = sShine.CalcHeight(bodyC, wd);
            GUI.Label(new Rect(x, ly, wd, h), bodyC, sShine); ly += h + 10f;

            Texture2D portraitPower = Portraits.PowerTexture(r.Power);
            // The power icon is drawn only when it fits within the portrait's height.
            if (portraitPower != null && ly + 72f < y + 340f)
                GUI.DrawTexture(new Rect(x, ly, 72f, 72f), portraitPower, ScaleMode.ScaleToFit);

            // Moves below the 340-unit portrait, its underline and a gap.
            y += 366f;

            // ---------------- Overview
            y = Section(pad, colW, y, "Role in a team");
            y = Line(pad, colW, y, "<b><color=#e8d7b0>" + r.Role + ".</color></b> " + r.RoleText);
            y = Section(pad, colW, y + 14f, "Playstyle");
            y = Line(pad, colW, y, RaceTexts.Of(RaceTexts.Playstyle, r));
            string story = RaceTexts.Of(RaceTexts.Bloodline, r);
            // The bloodline text and its centred rule appear only when that text is not empty.
            if (story.Length > 0)
            {
                y += 14f;
                Rule(pad + colW * 0.3f, y, colW * 0.4f, accent, 0.5f);
                y += 14f;
                y = LoreLine(pad, colW, y, story);
            }

            float leftBottom = y;

            // ---------------- Right column
            float rx = half + 30f;
            float rw = area.xMax - rx - 32f;
            float yr = area.y + 26f;

            yr = Section(rx, rw, yr, showLive ? "What your blood gives you" : "What their blood gives them");
            List<string> bonuses = Plugin.BonusLines(r);
            // Two bullets per row.
            float bcol = (rw - 24f) / 2f;
            // Bonus lines go two per row; each row is as tall as its taller bullet, and an odd
            // last line stands alone.
            for (int i = 0; i < bonuses.Count; i += 2)
            {
                GUIContent a = new GUIContent(Colorize(bonuses[i]) + (showLive ? Live(p, r, bonuses[i]) : ""));
                GUIContent b = i + 1 < bonuses.Count
                    ? new GUIContent(Colorize(bonuses[i + 1]) + (showLive ? Live(p, r, bonuses[i + 1]) : "")) : null;
                float lh = Mathf.Max(sBig.CalcHeight(a, bcol), b != null ? sBig.CalcHeight(b, bcol) : 0f);
                GUI.Label(new Rect(rx, yr, bcol, lh), a, sBig);
                if (b != null) GUI.Label(new Rect(rx + bcol + 24f, yr, bcol, lh), b, sBig);
                yr += lh + 4f;
            }

            yr = Section(rx, rw, yr + 18f, "Racial Power");
            yr = Line(rx, rw, yr, "<size=21><b><color=#" + Hex(accent) + ">" + r.PowerName + "</color></b></size>");
            // The cooldown is shown in whole minutes, so 900 seconds reads "15 min".
            yr = Line(rx, rw, yr, "<color=#c9b48a>" + (r.Cooldown > 0f
                ? "Trigger: press " + Plugin.PowerKey.Value + "  ·  cooldown " + Mathf.RoundToInt(Plugin.Cooldown(r) / 60f) + " min"
                : "Trigger: automatic when adrenaline is full") + "</color>");
            yr = Line(rx, rw, yr, Plugin.PowerText(r));
            if (showLive)
            {
                yr = Line(rx, rw, yr, PowerStatus(p, r));
                // The adrenaline bar is capped at 520 units wide.
                if (r.Berserk) yr = AdrenalineBar(rx, Mathf.Min(rw, 520f), yr);
            }

            if (Plugin.HomelandBonuses.Value)
            {
                Homeland.Home home = Homeland.Of(r);
                yr = Section(rx, rw, yr + 18f, "Home");
                yr = Line(rx, rw, yr, "<b><color=#9fd08a>" + home.Name + "</color></b>  " + home.Text);
                if (showLive)
                {
                    bool active = Homeland.AtHome(p, r);
                    // Interiors are reported as underground; elsewhere the biome name is shown.
                    string place = p.InInterior() ? "underground" : p.GetCurrentBiome().ToString();
                    yr = Line(rx, rw, yr, active
                        ? "<color=#9fd08a>You are home: the bonus is active.</color>"
                        : "<color=#a89878>You are in " + place + ": no home bonus here.</color>");
                    // The frostborn race gets an extra day-or-night line.
                    if (r.Id == "frostborn")
                        yr = Line(rx, rw, yr, Homeland.IsNight()
                            ? "<color=#9ed1ff>Night: Starlit Hunt is active, and you cannot get Cold.</color>"
                            : "<color=#a89878>Day: Starlit Hunt returns at night.</color>");
                }
            }

            yr = Section(rx, rw, yr + 18f, "Costs / Limitations");
            // Config penalties and the race's weak spots form one list; a null weak-spot array
            // counts as empty.
            List<string> penalties = Plugin.Penalties(r).Concat(r.WeakSpots ?? new string[0]).ToList();
            if (penalties.Count == 0)
                yr = Line(rx, rw, yr, "<color=#9fd08a>None.</color>");
            foreach (string pen in penalties)
                yr = Line(rx, rw, yr, "<color=#ff6b5e>- " + pen + "</color>");

            // Column divider between the two readable halves.
            Fill(new Rect(half, area.y + 26f, 1f, Mathf.Max(leftBottom, yr) - (area.y + 26f)),
                new Color(accent.r, accent.g, accent.b, 0.25f));
            // This height feeds the scroll view's content size in DrawDetail.
            return Mathf.Max(leftBottom, yr);
        }

        private float Section(float x, float w, float y, string title)
        {
            // Draws a section header with a two-unit accent underline in sectionAccent and returns
            // y 40 units lower.
            GUI.Label(new Rect(x, y, w, 30f), title, sHeader);
            GUI.color = new Color(sectionAccent.r, sectionAccent.g, sectionAccent.b, 0.6f);
            GUI.DrawTexture(new Rect(x, y + 31f, w, 2f), tLine);
            GUI.color = Color.white;
            return y + 40f;
        }

        /// <summary>
        /// Draws a wrapped rich-text line and returns y below it plus 4 units.
        /// </summary>
        private float Line(float x, float w, float y, string text)
        {
            GUIContent c = new GUIContent(text);
            float h = sBig.CalcHeight(c, w);
            GUI.Label(new Rect(x, y, w, h), c, sBig);
            return y + h + 4f;
        }

        /// <summary>
        /// Italic lore text with tighter 2-unit spacing after it.
        /// </summary>
        private float LoreLine(float x, float w, float y, string text)
        {
            GUIContent c = new GUIContent(text);
            float h = sLoreBig.CalcHeight(c, w);
            GUI.Label(new Rect(x, y, w, h), c, sLoreBig);
            return y + h + 2f;
        }

        /// <summary>Live talent of the local player: base vs. current level.</summary>
        private static string Live(Player p, RaceDef r, string line)
        {
            // The first of the race's four skills whose name ends the line gives the live text;
            // None slots are skipped.
            foreach (Skills.SkillType s in new[] { r.Skill1, r.Skill2, r.Skill3, r.Skill4 })
            {
                if (s == Skills.SkillType.None || !line.EndsWith(" " + Races.SkillName(s))) continue;
                // The learned level: GetSkillLevel already holds the status effects' changes.
                float baseLevel = p.GetSkills().GetSkillList().Find(k => k.m_info.m_skill == s)?.m_level ?? 0f;
                // Status-effect changes are applied to a copy, so base 20 and 35 after effects
                // reads "20 -> 35".
                float now = baseLevel;
                p.GetSEMan().ModifySkillLevel(s, ref now);
                return "  <color=#b8a888>(your " + Races.SkillName(s) + ": "
                    + baseLevel.ToString("0") + " -> " + now.ToString("0") + ")</color>";
            }
            // Counts worn light and medium pieces; speed is light count times the per-piece
            // setting, and armor is each medium piece's armor times its own setting.
            if (r.ArmorStyle && line.StartsWith("Each light"))
            {
                int light = 0;
                int medium = 0;
                float bonus = 0f;
                foreach (ItemDrop.ItemData item in ArmorClasses.Worn(p))
                {
                    ArmorCategory c = ArmorClasses.Of(item);
                    if (c == ArmorCategory.Light) light++;
                    if (c == ArmorCategory.Medium) { medium++; bonus += item.GetArmor() * Plugin.MediumArmorPerPiece.Value; }
                }
                return "  <color=#b8a888>(wearing " + light + " light, " + medium + " medium: +"
                    + Mathf.RoundToInt(light * Plugin.LightSpeedPerPiece.Value * 100f) + "% speed, +"
                    + bonus.ToString("0") + " armor)</color>";
            }
            // Adds up the negative movement modifiers of worn heavy pieces, so pieces at -0.05 and
            // -0.1 report 15% speed kept.
            if (r.Berserk && line.StartsWith("Heavy armor"))
            {
                int heavy = 0;
                float kept = 0f;
                foreach (ItemDrop.ItemData item in ArmorClasses.Worn(p))
                    if (ArmorClasses.Of(item) == ArmorCategory.Heavy)
                    {
                        heavy++;
                        if (item.m_shared.m_movementModifier < 0f)
                            kept += -item.m_shared.m_movementModifier;
                    }
                return "  <color=#b8a888>(wearing " + heavy + " heavy: "
                    + Mathf.RoundToInt(kept * 100f) + "% speed kept)</color>";
            }
            if (r.Pouch && line.Contains("half weight"))
                return "  <color=#b8a888>(" + Dwegir.LightSlotsText(p) + ")</color>";
            // Lines with no live data get nothing appended.
            return "";
        }

        private static string PowerStatus(Player p, RaceDef r)
        {
            // The rage race shows rage time or adrenaline plus frenzy stacks; other races show
            // power cooldown or readiness.
            if (r.Berserk)
            {
                string rage = Berserkir.InRage
                    ? "<color=#ff6b5e><b>RAGE</b>: " + Mathf.CeilToInt(Berserkir.RageSecondsLeft) + " s left</color>"
                    : "Adrenaline " + Mathf.FloorToInt(Berserkir.Adrenaline) + " / " + Berserkir.MaxAdrenaline;
                if (Berserkir.FrenzyStacks > 0)
                    rage += "   <color=#ffab73>Frenzy: " + Berserkir.FrenzyStacks + " (+"
                        + Mathf.RoundToInt(Berserkir.FrenzyStacks * Berserkir.FrenzySpeedPerStack * 100f)
                        + "% attack speed)</color>";
                return rage;
            }
            double left = Effects.PowerSecondsLeft(p, r);
            return left > 0
                ? "<color=#ffb04d>Recharging: " + Effects.FormatTime(left) + "</color>"
                : "<color=#9fd08a>Ready - press " + Plugin.PowerKey.Value + "</color>";
        }

        private float AdrenalineBar(float x, float w, float y)
        {
            // Fill shows rage time left during rage, otherwise adrenaline; a maximum below 1 is
            // treated as 1, so 30 of 100 fills 30%.
            float fraction = Berserkir.InRage
                ? Mathf.Clamp01(Berserkir.RageSecondsLeft / Berserkir.RageTotal)
                : Mathf.Clamp01(Berserkir.Adrenaline / Mathf.Max(1f, Berserkir.MaxAdrenaline));
            GUI.color = new Color(0f, 0f, 0f, 0.6f);
            GUI.DrawTexture(new Rect(x, y + 4f, w, 14f), tLine);
            GUI.color = Berserkir.InRage ? new Color(1f, 0.3f, 0.25f) : new Color(0.95f, 0.6f, 0.2f);
            // The fill stays one unit inside the dark track.
            GUI.DrawTexture(new Rect(x + 1f, y + 5f, (w - 2f) * fraction, 12f), tLine);
            GUI.color = Color.white;
            return y + 24f;
        }

        /// <summary>
        /// Colours a bonus line by its first matching keyword; the order matters, so a line with
        /// "frost resistance" never reaches the health check.
        /// </summary>
        private static string Colorize(string line)
        {
            string color = "d9f2c9";
            string prefix = "<color=#9fd08a>+</color> ";
            string s = line.ToLowerInvariant();
            // Lines starting with "no " or mentioning HP cost are shown as drawbacks with a minus
            // sign.
            if (s.StartsWith("no ") || s.Contains("costs hp"))
            {
                color = "ff6b5e";
                prefix = "<color=#ff6b5e>-</color> ";
            }
            else if (s.Contains("frost resistance")) color = "9ed1ff";
            else if (s.Contains("fire resistance")) color = "ff9a4d";
            else if (s.Contains("poison resistance")) color = "9be07f";
            else if (s.Contains("lightning resistance")) color = "ffe066";
            else if (s.Contains("health")) color = "ff8f8f";
            else if (s.Contains("stamina")) color = "ffd45e";
            else if (s.Contains("eitr")) color = "c3a0ff";
            else if (s.Contains("gold")) color = "ffd700";
            else if (s.Contains("damage") || s.Contains("axes")) color = "ffab73";
            else if (s.Contains("armor") || s.Contains("jump")) color = "c9d6e3";
            else if (s.StartsWith("+") && !s.Contains("%")) color = "8fd3ff";
            // Lines that already carry a sign keep it without an added prefix; matching uses lower
            // case, but the original text is shown.
            if (line.StartsWith("+") || line.StartsWith("-")) prefix = "";
            return prefix + "<color=#" + color + ">" + line + "</color>";
        }

        // --------------------------------------------------------------- Action

        private void Choose(Player p, RaceDef r, Mode origin)
        {
            // Respec closes the screen only when Respec.TryChange reports success; otherwise the
            // page stays open.
            if (origin == Mode.Respec)
            {
                if (p != null && Respec.TryChange(p, r))
                    Open = false;
                return;
            }
            if (origin == Mode.Creator)
            {
                // The creator choice is stored even with no preview player, so the reopen button
                // still names it.
                CreatorChoice = r;
                if (p != null)
                {
                    Effects.SetRace(p, r);
                    Looks.ApplyPreset(p, r, Patches.CreatorCustomizer());
                }
                Plugin.Log.LogInfo("Character creator: race " + r.Name + " chosen; look preset applied.");
                Open = false;
                return;
            }
            // In the world nothing happens without a loaded player.
            if (p == null) return;

            // The old race is read before the change, only for the log line.
            RaceDef oldRace = Effects.GetRace(p);
            Effects.SetRace(p, r);
            Looks.ApplyInWorld(p, r);
            // Effects.Tick runs once right after the race and looks are set.
            Effects.Tick(p);
            p.Message(MessageHud.MessageType.Center, "You are " + r.Name + ". Power: " + r.PowerName
                + " (" + Plugin.PowerKey.Value + ")");
            Plugin.Log.LogInfo(p.GetPlayerName() + " chose race " + r.Name
                + (oldRace != null ? " (was " + oldRace.Name + ")" : "") + ".");
            Open = false;
        }

        /// <summary>
        /// Notice at the top of the screen while Races of Valheim is enabled
        /// and this mod is switched off.
        /// </summary>
        internal static void DrawDisabledNotice()
        {
            // Built on first call; the font scales with screen height at that moment, so 1440
            // pixels gives 21.
            if (noticeStyle == null)
            {
                noticeStyle = new GUIStyle(GUI.skin.box)
                {
                    fontSize = Mathf.RoundToInt(16 * Screen.height / H),
                    wordWrap = true, alignment = TextAnchor.MiddleCenter
                };
                noticeStyle.normal.textColor = new Color(1f, 0.85f, 0.6f);
            }
            // A box half the screen wide, centred near the top, 5% of the screen high.
            float w = Screen.width * 0.5f;
            GUI.Box(new Rect((Screen.width - w) / 2f, 8f, w, Screen.height * 0.05f),
                "BraroTro is switched off because Races of Valheim is enabled. "
                + "Disable Races of Valheim in r2modman to use BraroTro.", noticeStyle);
        }

        // --------------------------------------------- Menus must not pause

        private static GUIStyle noticeStyle;
        /// <summary>
        /// Underline colour for Section, set by DetailLayout before any section is drawn.
        /// </summary>
        private Color sectionAccent = new Color(0.95f, 0.82f, 0.55f);

        /// <summary>
        /// Keeps Valheim's pause menu from updating while the race screen is
        /// open, and for a frame after Escape closed part of it.
        /// </summary>
        [HarmonyPatch(typeof(Menu), "Update")]
        private static class NoPauseMenu
        {
            /// <summary>
            /// Returning false makes Harmony skip the menu's Update: it runs when no local player
            /// exists, or when the screen is closed and more than one frame has passed since
            /// EscFrame, so Escape on frame 100 blocks frames 100 and 101.
            /// </summary>
            private static bool Prefix()
                => Player.m_localPlayer == null
                || (!Open && Time.frameCount - EscFrame > 1);
        }
    }
}
