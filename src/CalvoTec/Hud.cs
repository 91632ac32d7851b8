/*
 * Draws two overlays on a canvas of its own: a compact list of effect lines that fades in while in
 * the ship, and a panel sized to its content beside the pause menu's main buttons. Tick is the
 * single entry point: it builds the canvas on first use, opens or closes the panel when the menu
 * changes, fades the list on every call, and rebuilds content at most four times a second. Each
 * view redraws only when a signature string of its content differs from the last one drawn. Reset
 * clears the seen sets, signatures and blink state, and restarts the settle window at the next
 * Tick.
 */
using System.Collections.Generic;
using DradeBex;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CalvoTec
{
    // The on-screen list of the run's effects, and the fuller panel beside the pause menu. Lines that are new since
    // they were last seen type in and blink in the list, and get a NEW badge in the panel.
    [HarmonyPatch]
    internal static class Hud
    {
        /// <summary>
        /// Build places the panel here, and Toggle's slide-in ends at (PanelX, -PanelY), so both
        /// use these values.
        /// </summary>
        private const float PanelX = 16f;
        private const float PanelY = 215f;
        private const float PanelWidth = 270f;
        private const float Pad = 14f;
        /// <summary>
        /// Once a row would start below MaxHeight - 64, the remaining lines collapse into one "+N
        /// MORE" line.
        /// </summary>
        private const float MaxHeight = 660f;
        /// <summary>
        /// Tag and badge widths are taken from the right of the line text, so a long text is cut
        /// with an ellipsis and does not run under them.
        /// </summary>
        private const float TagWidth = 64f;
        private const float NewWidth = 34f;
        private const float Settle = 5f; // seconds after joining in which every line counts as seen
        /// <summary>
        /// Length of one on or off phase; an icon blinks for six phases, 0.9 seconds in all.
        /// </summary>
        private const float Blink = 0.15f;

        /// <summary>
        /// Field accessor by name, read on each refresh so the list hides whenever the game has
        /// hidden its own HUD.
        /// </summary>
        private static readonly AccessTools.FieldRef<HUDManager, bool> HudHidden = AccessTools.FieldRefAccess<HUDManager, bool>("hudHidden");
        /// <summary>
        /// Frame colour when built, and the panel accent when the menu has no back button to copy.
        /// </summary>
        private static readonly Color MenuOrange = new Color(1f, 0.45f, 0.1f);
        private static readonly Color Soft = new Color(0.84f, 0.79f, 0.74f);

        private static Canvas _canvas;
        private static RectTransform _list;
        private static RectTransform _panel;
        private static RectTransform _content;
        private static Image[] _edges;
        private static CanvasGroup _listGroup;
        private static CanvasGroup _panelGroup;
        /// <summary>
        /// Signatures of the last drawn content; null forces the next refresh to redraw.
        /// </summary>
        private static string _listShown;
        private static string _panelShown;
        /// <summary>
        /// Unscaled time of the next content refresh, giving the quarter-second throttle.
        /// </summary>
        private static float _next;
        /// <summary>
        /// -1 means the settle window has not started yet.
        /// </summary>
        private static float _settleUntil = -1f;
        private static bool _panelOpen;
        /// <summary>
        /// Seen state is keyed by line text, so a line whose text changes counts as new again.
        /// </summary>
        private static readonly HashSet<string> ListSeen = new HashSet<string>();
        private static readonly HashSet<string> PanelSeen = new HashSet<string>();
        /// <summary>
        /// Parallel lists: each icon's blink start is at the same index.
        /// </summary>
        private static readonly List<Image> Blinking = new List<Image>();
        private static readonly List<float> BlinkStarts = new List<float>();

        /// <summary>
        /// The canvas is kept; only the seen and drawn state is dropped, so both views redraw and
        /// animate from scratch.
        /// </summary>
        internal static void Reset()
        {
            _panelShown = null;
            _listShown = null;
            _settleUntil = -1f;
            _panelOpen = false;
            ListSeen.Clear();
            PanelSeen.Clear();
            Blinking.Clear();
            BlinkStarts.Clear();
        }

        internal static void Tick()
        {
            // Unscaled time keeps fades and blinks running even when the game's time scale is
            // changed.
            float now = Time.unscaledTime;
            PlayerControllerB player = Client.Local;
            HUDManager hud = HUDManager.Instance;
            if (player == null || hud == null)
            {
                return;
            }
            if (_canvas == null)
            {
                Build();
            }
            // The window starts at the first Tick after Reset that has both a player and a HUD.
            if (_settleUntil < 0f)
            {
                _settleUntil = now + Settle;
            }

            QuickMenuManager menu = player.quickMenuManager;
            bool menuOpen = menu != null && menu.isMenuOpen;
            // Open only on the main buttons page, so the panel hides while a settings page is
            // showing, and only while its Interface setting is on.
            bool panelOpen = Settings.ShowEscapePanel && menuOpen && menu.menuContainer != null && menu.menuContainer.activeInHierarchy && menu.mainButtonsPanel != null && menu.mainButtonsPanel.activeSelf;
            // Toggle runs only on a change, so the open animation plays once for each opening.
            if (panelOpen != _panelOpen)
            {
                Toggle(panelOpen, menu);
            }
            // Fade runs before the throttle, so the alpha lerp and the blink timing update every
            // frame.
            Fade(player, now);

            if (now < _next)
            {
                return;
            }
            _next = now + 0.25f;

            bool visible = player.isPlayerControlled && !player.isPlayerDead && !player.inTerminalMenu && !menuOpen && !HudHidden(hud) && !CardScreen.IsOpen;
            bool settling = now < _settleUntil;
            // lines stays null when neither visible nor settling; the check below tests visible
            // first, so Count is never read on null.
            List<EffectLine> lines = visible || settling ? Effects.Summary() : null;
            // Lines present within the first seconds are marked seen in both views, so joining
            // mid-run does not animate every existing effect.
            if (settling)
            {
                foreach (EffectLine line in lines)
                {
                    ListSeen.Add(line.Text);
                }
                foreach (EffectLine line in Effects.Details())
                {
                    PanelSeen.Add(line.Text);
                }
            }
            bool show = Settings.ShowShipHud && visible && lines.Count > 0;
            _list.gameObject.SetActive(show);
            if (show)
            {
                ShowList(lines, now);
            }
            if (panelOpen)
            {
                ShowPanel(menu);
            }
        }

        /// <summary>
        /// Opening clears the panel signature so it always redraws, then fades the alpha from 0 to
        /// 1 over 0.12 s while sliding x from 6 to 16.
        /// </summary>
        private static void Toggle(bool open, QuickMenuManager menu)
        {
            _panelOpen = open;
            _panel.gameObject.SetActive(open);
            if (!open)
            {
                // Closing the panel counts its lines as seen.
                foreach (EffectLine line in Effects.Details())
                {
                    PanelSeen.Add(line.Text);
                }
                return;
            }
            _panelShown = null;
            ShowPanel(menu);
            Fx.CancelAll(_panel);
            _panelGroup.alpha = 0f;
            Fx.Run(_panel, 0.12f, t =>
            {
                _panelGroup.alpha = t;
                _panel.anchoredPosition = new Vector2(PanelX - 10f * (1f - t), -PanelY);
            }, Ease.OutCubic, 0f, null);
        }

        // The list shows only in the ship; new lines' icons blink for a few turns.
        private static void Fade(PlayerControllerB player, float now)
        {
            StartOfRound round = StartOfRound.Instance;
            // In the hangar room, or in the ship phase, the target is 1; anywhere else the list
            // fades out.
            float target = player.isInHangarShipRoom || round != null && round.inShipPhase ? 1f : 0f;
            // With effects on, each frame covers 10 × deltaTime of the remaining gap, about a
            // sixth at 60 fps.
            _listGroup.alpha = Fx.Mode == FxMode.Off ? target : Mathf.Lerp(_listGroup.alpha, target, Mathf.Clamp01(10f * Time.unscaledDeltaTime));
            // Walks backwards so that RemoveAt does not skip the next entry.
            for (int i = Blinking.Count - 1; i >= 0; i--)
            {
                Image icon = Blinking[i];
                float age = now - BlinkStarts[i];
                bool done = icon == null || age >= Blink * 6f || !Fx.Full;
                if (icon != null)
                {
                    // Shown on odd phases only. A staggered icon with negative age stays hidden:
                    // -0.2/0.15 truncates to -1, and -1 % 2 is -1, not 1. A finished icon is left
                    // enabled.
                    icon.enabled = done || (int)(age / Blink) % 2 == 1;
                }
                if (done)
                {
                    Blinking.RemoveAt(i);
                    BlinkStarts.RemoveAt(i);
                }
            }
        }

        private static void Build()
        {
            Ui.Prepare();
            _canvas = Ui.Canvas("CalvoTec HUD", 60);
            // The overlay never takes clicks from the game's UI.
            _canvas.GetComponent<GraphicRaycaster>().enabled = false;
            _list = Ui.Place<RectTransform>(Ui.Empty(_canvas.transform, "List"), 34f, 404f, 420f, 400f);
            _listGroup = _list.gameObject.AddComponent<CanvasGroup>();
            _panel = Ui.Place<RectTransform>(Ui.Box(_canvas.transform, "Escape list", new Color(0f, 0f, 0f, 0.6f), false), PanelX, PanelY, PanelWidth, 100f);
            _panelGroup = _panel.gameObject.AddComponent<CanvasGroup>();
            _content = Ui.Empty(_panel, "Content");
            Ui.Stretch(_content);
            _edges = Ui.Frame(_panel, MenuOrange, 2f);
            _panel.gameObject.SetActive(false);
        }

        private static void ShowList(List<EffectLine> lines, float now)
        {
            // Only texts go into the signature, so a change to colour alone keeps the current
            // drawing.
            string shown = string.Join("|", lines.ConvertAll(line => line.Text));
            if (shown == _listShown)
            {
                return;
            }
            _listShown = shown;
            Ui.Clear(_list);
            // Clearing the list destroys the old icons, so pending blinks are dropped with them.
            Blinking.Clear();
            BlinkStarts.Clear();

            float y = 0f;
            int fresh = 0;
            foreach (EffectLine line in lines)
            {
                Image icon = Ui.Place<RectTransform>(Ui.Box(_list, "Icon", line.Color, false), 0f, y + 6f, 10f, 10f).GetComponent<Image>();
                TextMeshProUGUI text = Ui.Place<TextMeshProUGUI>(Ui.Text(_list, line.Text, 17f, line.Color, TextAlignmentOptions.TopLeft, false), 18f, y, 400f, 24f);
                text.outlineWidth = 0.18f;
                text.outlineColor = new Color32(0, 0, 0, 200);
                y += 23f;
                // HashSet.Add is true only the first time, so each text types in once per Reset.
                // The k-th new line waits 0.2 × k s; the third starts at 0.4 s, and its blink
                // starts then too.
                if (ListSeen.Add(line.Text))
                {
                    Fx.Type(text, 40f, 0.2f * fresh, 0, null, 1f);
                    Blinking.Add(icon);
                    BlinkStarts.Add(now + 0.2f * fresh);
                    fresh++;
                }
            }
            if (fresh == 0)
            {
                return;
            }
            Plugin.Log.LogInfo($"Cards HUD: {fresh} new line(s): {shown}");
        }

        // Styled after the pause menu's own buttons: their colour and font where there are any.
        private static void ShowPanel(QuickMenuManager menu)
        {
            TextMeshProUGUI back = menu.settingsBackButton;
            Color accent = back != null ? new Color(back.color.r, back.color.g, back.color.b, 1f) : MenuOrange;
            TMP_FontAsset font = back != null && back.font != null ? back.font : Ui.Font;
            List<EffectLine> lines = Effects.Details();
            string moons = Moons.Summary().Replace(". ", ".\n");
            // Accent, font, moons and every line's text, tag and detail go in, plus "+" while
            // unseen, so a change of style or of seen state also redraws.
            string shown = Ui.Hex(accent) + font.name + "|" + moons + "|" + string.Join("|", lines.ConvertAll(line => line.Text + line.Tag + line.Detail + (PanelSeen.Contains(line.Text) ? "" : "+")));
            if (shown == _panelShown)
            {
                return;
            }
            _panelShown = shown;

            foreach (Image edge in _edges)
            {
                edge.color = accent;
            }
            Color dim = new Color(accent.r, accent.g, accent.b, 0.75f);
            Ui.Clear(_content);
            // 270 - 2 × 14 = 242 usable width.
            float width = PanelWidth - 2f * Pad;
            float y = 12f;

            Ui.Place<TextMeshProUGUI>(Text("QUOTA CARDS", 20f, accent, font, TextAlignmentOptions.TopLeft), Pad, y, width, 26f).characterSpacing = 4f;
            y += 28f;
            y += Para(moons, 14f, dim, font, Pad, y, width) + 8f;
            Ui.Place<RectTransform>(Ui.Box(_content, "Line", new Color(accent.r, accent.g, accent.b, 0.4f), false), Pad, y, width, 1f);
            y += 10f;

            if (lines.Count == 0)
            {
                y += Para("No bonuses or debuffs yet. Meet a quota to draw cards.", 14f, Soft, font, Pad, y, width) + 6f;
            }
            for (int i = 0; i < lines.Count; i++)
            {
                if (y > MaxHeight - 64f)
                {
                    y += Para($"+{lines.Count - i} MORE", 14f, dim, font, Pad, y, width) + 6f;
                    break;
                }
                EffectLine line = lines[i];
                bool tagged = !string.IsNullOrEmpty(line.Tag);
                bool fresh = !PanelSeen.Contains(line.Text);
                // Tagged and new: 64 + 38 = 102 reserved, leaving 242 - 16 - 102 = 124 for the
                // text, which starts at x 30.
                float reserved = (tagged ? TagWidth : 0f) + (fresh ? NewWidth + 4f : 0f);

                Ui.Place<RectTransform>(Ui.Box(_content, "Mark", line.Color, false), Pad, y + 6f, 8f, 8f);
                Ui.Place<TextMeshProUGUI>(Text(line.Text, 16f, line.Color, font, TextAlignmentOptions.TopLeft), 30f, y, width - 16f - reserved, 20f).overflowMode = TextOverflowModes.Ellipsis;
                if (tagged)
                {
                    Ui.Place<TextMeshProUGUI>(Text(line.Tag, 12f, line.Color, font, TextAlignmentOptions.TopRight), PanelWidth - Pad - TagWidth, y + 3f, TagWidth, 16f);
                }
                if (fresh)
                {
                    // The badge starts at 270 - 14 - 102 = 154 and ends at 188, 4 short of the tag
                    // at 192; without a tag it ends 4 short of the right padding.
                    TextMeshProUGUI badge = Ui.Text(Ui.Place<RectTransform>(Ui.Box(_content, "New", accent, false), PanelWidth - Pad - reserved, y + 2f, NewWidth, 15f), "NEW", 11f, Color.black, TextAlignmentOptions.Center, false);
                    badge.font = font;
                    badge.characterSpacing = 2f;
                    Ui.Stretch(badge.rectTransform);
                }
                y += 21f;
                if (!string.IsNullOrEmpty(line.Detail))
                {
                    y += Para(line.Detail, 13f, Soft, font, 30f, y, width - 16f);
                }
                y += 9f;
            }
            // Subtracts the 9 added after the last row, then adds the bottom padding.
            _panel.sizeDelta = new Vector2(PanelWidth, y + Pad - 9f);
        }

        /// <summary>
        /// Every label goes onto the panel content, with the font chosen for the menu.
        /// </summary>
        private static TextMeshProUGUI Text(string text, float size, Color color, TMP_FontAsset font, TextAlignmentOptions align = TextAlignmentOptions.TopLeft)
        {
            TextMeshProUGUI label = Ui.Text(_content, text, size, color, align, false);
            label.font = font;
            return label;
        }

        // A wrapped paragraph; returns its height.
        private static float Para(string text, float size, Color color, TMP_FontAsset font, float x, float y, float width)
        {
            TextMeshProUGUI label = Text(text, size, color, font, TextAlignmentOptions.TopLeft);
            label.enableWordWrapping = true;
            // Zero height with a fixed width gives the wrapped height of the text.
            float height = label.GetPreferredValues(text, width, 0f).y;
            Ui.Place<TextMeshProUGUI>(label, x, y, width, height);
            return height;
        }
    }
}
