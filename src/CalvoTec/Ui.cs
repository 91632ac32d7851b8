/*
 * Builds the mod's uGUI elements in code, coloured from a palette that Prepare takes from the
 * terminal's text colour and drawn in the terminal font. Prepare must run first, because until it
 * does Dim and Faint are transparent black and Font may be null. Canvas makes a top-level overlay,
 * Empty, Box, Text and Button add children under it, and Place, Stretch and Frame lay them out on
 * anchors. Band, Radial and Scanlines generate small glow and scanline textures once and cache
 * them for the rest of the session.
 */
using System;
using TMPro;
using DradeBex;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CalvoTec;

internal static class Ui
{
    /// <summary>
    /// Set by Prepare and null until then; each Text label copies whatever value this holds when
    /// the label is created.
    /// </summary>
    internal static TMP_FontAsset Font;

    /// <summary>
    /// Starts as a fixed green. Prepare replaces it with the terminal's text colour when a terminal
    /// is found.
    /// </summary>
    internal static Color Main = new(0.05f, 0.95f, 0.15f);

    /// <summary>
    /// Main at 0.62 alpha, set only in Prepare. Before that it is the default value, fully
    /// transparent black.
    /// </summary>
    internal static Color Dim;

    /// <summary>
    /// Main at 0.06 alpha, for barely visible fills. It is also unset until Prepare runs.
    /// </summary>
    internal static Color Faint;

    internal static readonly Color Back = new(0.012f, 0.016f, 0.012f, 1f);

    internal static readonly Color Warn = new(1f, 0.5f, 0.2f);

    internal static void Prepare()
    {
        // Searches every loaded font asset, including ones not in the scene, and keeps the first
        // whose name matches exactly.
        if (Font == null)
        {
            foreach (var font in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
            {
                if (font.name == "3270-Regular SDF") { Font = font; break; }
            }
        }
        // If no font matches, TextMeshPro's default font is used so labels still render.
        if (Font == null) Font = TMP_Settings.defaultFontAsset;

        var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
        var input = terminal != null && terminal.screenText != null ? terminal.screenText.textComponent : null;
        // Only the RGB is taken and alpha is forced to 1, so Dim and Faint get their transparency
        // only from their own values.
        if (input != null) Main = new Color(input.color.r, input.color.g, input.color.b, 1f);
        Dim = new Color(Main.r, Main.g, Main.b, 0.62f);
        Faint = new Color(Main.r, Main.g, Main.b, 0.06f);

        // Gives UiKit the same font and a logger before probing, so UiKit's own elements match
        // these. The ??= keeps a logger that was already set.
        UiKit.Font = Font;
        UiKit.Log ??= message => Plugin.Log.LogInfo(message);
        UiKit.Probe(Font);
        Sfx.Preload();
    }

    internal static Canvas Canvas(string name, int order)
    {
        var go = new GameObject(name, typeof(RectTransform));
        var canvas = go.AddComponent<Canvas>();
        // Overlay canvases ignore cameras. sortingOrder decides which canvas draws on top when
        // several exist.
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = order;
        UiKit.Fit(go.AddComponent<CanvasScaler>());
        // Without a raycaster on the canvas, no child can receive clicks or hover.
        go.AddComponent<GraphicRaycaster>();
        return canvas;
    }

    internal static RectTransform Empty(Transform parent, string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        // worldPositionStays false keeps local position and scale, so layout values set afterwards
        // are relative to the parent.
        go.transform.SetParent(parent, false);
        return (RectTransform)go.transform;
    }

    internal static RectTransform Box(Transform parent, string name, Color fill, bool outline = false)
    {
        var rect = Empty(parent, name);
        var image = rect.gameObject.AddComponent<Image>();
        image.color = fill;
        // Boxes are decoration and do not take pointer events away from buttons drawn under or
        // over them.
        image.raycastTarget = false;
        if (outline)
        {
            var shadow = rect.gameObject.AddComponent<Outline>();
            shadow.effectColor = Main;
            // The outline is offset two pixels right and two pixels down.
            shadow.effectDistance = new Vector2(2f, -2f);
        }
        return rect;
    }

    internal static TextMeshProUGUI Text(Transform parent, string text, float size, Color color,
        TextAlignmentOptions align = TextAlignmentOptions.TopLeft, bool wrap = false)
    {
        var label = Empty(parent, "Text").gameObject.AddComponent<TextMeshProUGUI>();
        label.font = Font;
        label.fontSize = size;
        label.color = color;
        label.alignment = align;
        label.enableWordWrapping = wrap;
        label.richText = true;
        // Labels let pointer events pass through, so a button's label does not block the button's
        // own hover and click.
        label.raycastTarget = false;
        label.text = text;
        return label;
    }

    // Single-click action. The hover fill covers the whole slot; corner brackets appear on hover.
    internal static HoverTile Button(Transform parent, string text, float size,
        Action onClick, Color color, Color dim)
    {
        var root = Empty(parent, "Button");
        var fill = root.gameObject.AddComponent<Image>();
        // The fill starts fully transparent but stays a raycast target, so the whole slot reacts
        // to the pointer even when nothing is drawn.
        fill.color = new Color(color.r, color.g, color.b, 0f);
        fill.raycastTarget = true;
        var tile = root.gameObject.AddComponent<HoverTile>();
        tile.Fill = fill;
        tile.Normal = fill.color;
        // On hover the fill goes to alpha 0.08 and the frame changes from dim to the full colour.
        // These are the two states HoverTile is given for the fill and for the frame.
        tile.Hover = new Color(color.r, color.g, color.b, 0.08f);
        tile.Frame = UiKit.SoftFrame(root, dim, 2f);
        tile.FrameNormal = dim;
        tile.FrameHover = color;
        tile.OnClick = onClick;

        // The text is wrapped in square brackets, so "Draw" shows as "[ Draw ]". The label is
        // stretched to fill the button.
        var label = Text(root, "[ " + text + " ]", size, color, TextAlignmentOptions.Center);
        label.characterSpacing = 2f;
        Stretch(label.rectTransform);

        // Corners shows the bracket rig only while the tile reports the pointer over it.
        var corners = root.gameObject.AddComponent<Corners>();
        corners.Tile = tile;
        corners.Rig = Fx.NewBrackets(color, 10f, 2f, 9f, 4f);
        return tile;
    }

    internal static T Place<T>(T component, float x, float y, float width, float height) where T : Component
    {
        var rect = (RectTransform)component.transform;
        // Pivot and anchors at the parent's top-left make x grow right and y grow down. For
        // example, x 10 and y 20 give anchoredPosition (10, -20).
        rect.pivot = new Vector2(0f, 1f);
        rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
        rect.anchoredPosition = new Vector2(x, -y);
        rect.sizeDelta = new Vector2(width, height);
        return component;
    }

    internal static void Stretch(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        // Zero offsets make the rect match its parent exactly, and it keeps matching as the parent
        // resizes.
        rect.offsetMin = rect.offsetMax = Vector2.zero;
    }

    internal static Image[] Frame(Transform parent, Color color, float thickness)
    {
        var images = new Image[4];
        for (var edge = 0; edge < 4; edge++)
        {
            var rect = Box(parent, "Edge", color);
            // Edges 0 and 1 are the bottom and top bars, and edges 2 and 3 are the left and right
            // bars. An anchor of 0 or 1 picks the side.
            var horizontal = edge < 2;
            var anchor = edge is 0 or 2 ? 0f : 1f;
            rect.anchorMin = horizontal ? new Vector2(0f, anchor) : new Vector2(anchor, 0f);
            rect.anchorMax = horizontal ? new Vector2(1f, anchor) : new Vector2(anchor, 1f);
            // The pivot sits on the edge's own side, so the thickness grows inward and the frame
            // stays inside the parent's rect.
            rect.pivot = horizontal ? new Vector2(0.5f, anchor) : new Vector2(anchor, 0.5f);
            rect.sizeDelta = horizontal ? new Vector2(0f, thickness) : new Vector2(thickness, 0f);
            rect.anchoredPosition = Vector2.zero;
            // The images are returned in bottom, top, left, right order.
            images[edge] = rect.GetComponent<Image>();
        }
        return images;
    }

    internal static void OnHover(Component target, Action action)
    {
        var trigger = target.gameObject.GetComponent<EventTrigger>();
        // An existing trigger is reused, but each call adds a new entry. Calling this twice for
        // one target runs the action twice on each pointer enter.
        if (trigger == null) trigger = target.gameObject.AddComponent<EventTrigger>();
        var entry = new EventTrigger.Entry { eventID = EventTriggerType.PointerEnter };
        entry.callback.AddListener(_ => action());
        trigger.triggers.Add(entry);
    }

    internal static void Clear(Transform parent)
    {
        for (var i = parent.childCount - 1; i >= 0; i--)
        {
            var child = parent.GetChild(i).gameObject;
            // Destroy takes effect only later in the frame, so deactivating first hides the child
            // at once.
            child.SetActive(false);
            UnityEngine.Object.Destroy(child);
        }
    }

    /// <summary>
    /// Returns six hex digits for RGB only, with no '#' and no alpha.
    /// </summary>
    internal static string Hex(Color color) => ColorUtility.ToHtmlStringRGB(color);

    // ------------------------------------------------------------------
    // Shared pixels: a soft band, a radial glow and a scanline strip,
    // each built once and cached.
    // ------------------------------------------------------------------

    private static Sprite _band;
    /// <summary>
    /// These caches are filled on first request. Their sprites and textures are hidden and kept
    /// across scene loads, so each is built once per session.
    /// </summary>
    private static Sprite _radial;
    private static Texture2D _scanlines;

    /// 32x1 white image, transparent-clamp-bilinear: a soft-edged column.
    internal static Sprite Band()
    {
        if (_band != null) return _band;
        var pixels = new Color32[32];
        for (var x = 0; x < 32; x++)
        {
            // Alpha follows sine squared across the 32 columns. The first column gives about 0.6,
            // which truncates to 0, and columns 15 and 16 give about 254.
            var t = Mathf.Sin(Mathf.PI * (x + 0.5f) / 32f);
            pixels[x] = new Color32(255, 255, 255, (byte)(255f * t * t));
        }
        _band = MakeSprite(NewTexture(32, 1, pixels, TextureWrapMode.Clamp, FilterMode.Bilinear));
        return _band;
    }

    /// 64x64 white image, radial falloff.
    internal static Sprite Radial()
    {
        if (_radial != null) return _radial;
        var pixels = new Color32[64 * 64];
        for (var y = 0; y < 64; y++)
        {
            for (var x = 0; x < 64; x++)
            {
                // Pixel centres are mapped to -1..1, so the distance is near 0 at the middle and 1
                // at the edge midpoints. Alpha is (1 - distance) squared, about 243 at the four
                // central pixels, and clamping makes the corners fully transparent.
                var dx = (x + 0.5f) / 64f * 2f - 1f;
                var dy = (y + 0.5f) / 64f * 2f - 1f;
                var t = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                pixels[y * 64 + x] = new Color32(255, 255, 255, (byte)(255f * t * t));
            }
        }
        _radial = MakeSprite(NewTexture(64, 64, pixels, TextureWrapMode.Clamp, FilterMode.Bilinear));
        return _radial;
    }

    /// Alpha strip (1x3, repeating): every third row darkened — scanlines.
    internal static Texture2D Scanlines()
    {
        if (_scanlines != null) return _scanlines;
        var clear = new Color32(0, 0, 0, 0);
        // The strip has two clear rows and then a black row at alpha 40. Repeat tiles the
        // three-row pattern, and Point filtering keeps the lines hard-edged.
        _scanlines = NewTexture(1, 3, new[] { clear, clear, new Color32(0, 0, 0, 40) },
            TextureWrapMode.Repeat, FilterMode.Point);
        return _scanlines;
    }

    private static Texture2D NewTexture(int width, int height, Color32[] pixels, TextureWrapMode wrap, FilterMode filter)
    {
        // The texture is RGBA32 with no mipmaps, and HideAndDontSave lets the cached textures
        // survive scene unloads.
        var texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
        {
            wrapMode = wrap,
            filterMode = filter,
            hideFlags = HideFlags.HideAndDontSave
        };
        texture.SetPixels32(pixels);
        texture.Apply(false, true);   // makeNoLongerReadable: GPU-only, no CPU mirror
        return texture;
    }

    private static Sprite MakeSprite(Texture2D texture)
    {
        var sprite = Sprite.Create(texture,
            new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
        // The sprite gets the same flags as its texture, so it survives scene changes along with
        // it.
        sprite.hideFlags = HideFlags.HideAndDontSave;
        return sprite;
    }

    // Shows the bracket rig while the tile is hovered; hides it when disabled.
    private sealed class Corners : MonoBehaviour
    {
        internal HoverTile Tile;
        internal Fx.Brackets Rig;

        private void Update()
        {
            // Attach and Hide are called only when the hover state changes, not on every frame.
            var over = Tile != null && Tile.Over;
            if (over && !Rig.Shown) Rig.Attach((RectTransform)transform, true);
            else if (!over && Rig.Shown) Rig.Hide();
        }

        /// <summary>
        /// Hiding on disable keeps the brackets from staying visible when the button is disabled
        /// while hovered.
        /// </summary>
        private void OnDisable() => Rig?.Hide();
    }
}
