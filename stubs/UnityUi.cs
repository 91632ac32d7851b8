/*
 * Stand-in for Unity's UI, events, input and TextMesh Pro (UnityEngine.UI, .EventSystems, .Events,
 * .InputSystem, TMPro): the components hold what they are given, texts keep their text, colour and
 * a plain text layout, events run their listeners, and keys hold a state the host sets for one
 * frame. Nothing is drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public class UnityEvent
    {
        private readonly List<UnityAction> _calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => _calls.Add(call);
        public void Invoke() { foreach (var call in _calls.ToList()) call(); }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => _calls.Add(call);
        public void Invoke(T0 arg0) { foreach (var call in _calls.ToList()) call(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }

    public class BaseEventData { }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public InputButton button { get; set; }
    }

    public enum EventTriggerType { PointerEnter, PointerExit, PointerDown, PointerUp, PointerClick }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }

    public class EventTrigger : MonoBehaviour
    {
        public class TriggerEvent : UnityEvent<BaseEventData> { }

        public class Entry
        {
            public EventTriggerType eventID;
            public TriggerEvent callback = new TriggerEvent();
        }

        public List<Entry> triggers { get; } = new List<Entry>();
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool fillCenter { get; set; } = true;
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public class Shadow : UIBehaviour
    {
        public Color effectColor { get; set; }
        public Vector2 effectDistance { get; set; }
    }

    public class Outline : Shadow { }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; }
        public ScreenMatchMode screenMatchMode { get; set; }
    }

    public class GraphicRaycaster : UIBehaviour { }
    public class RectMask2D : UIBehaviour { }

    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public Transition transition { get; set; }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
    }
}

namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Controls;

    public enum Key { None, Space, Enter, Escape, R, Digit1, Digit2, Digit3, Digit4, Digit5 }

    /// <summary>The host presses keys; each press lasts until the end of the next frame.</summary>
    public class Keyboard
    {
        private static readonly HashSet<Key> Pressed = new HashSet<Key>();
        /// <summary>
        /// Keyboard.current starts as a new Keyboard here and has a public setter, while the Input
        /// System gives it no public setter and leaves it null when no keyboard is present.
        /// </summary>
        public static Keyboard current { get; set; } = new Keyboard();

        public static void Press(Key key) => Pressed.Add(key);
        internal static void EndFrame() => Pressed.Clear();

        public KeyControl this[Key key] => new KeyControl(Pressed.Contains(key));
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl rKey => this[Key.R];
    }

    public class Vector2Control
    {
        internal Vector2 Value;
        public Vector2 ReadValue() => Value;
    }

    public class Mouse
    {
        public static Mouse current { get; set; }
        public Vector2Control position { get; } = new Vector2Control();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        internal ButtonControl(bool pressed) { wasPressedThisFrame = pressed; }
        public bool wasPressedThisFrame { get; }
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(bool pressed) : base(pressed) { }
    }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.UI;

    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }
    public enum TextOverflowModes { Overflow, Ellipsis, Truncate }
    public enum TMP_VertexDataUpdateFlags { None = 0, Vertices = 1, All = 255 }

    public class TMP_Asset : ScriptableObject
    {
        public Material material;
    }

    public class TMP_FontAsset : TMP_Asset
    {
        /// <summary>
        /// Reports a character as present whenever its code is below 0x2500, whatever the font
        /// holds, and ignores both flags; TMP looks the character up in the font asset's tables
        /// and, if asked, its fallbacks.
        /// </summary>
        public bool HasCharacter(char character, bool searchFallbacks, bool tryAddCharacter) => character < 0x2500;
    }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    public struct TMP_LineInfo
    {
        public int firstCharacterIndex;
        public int lastCharacterIndex;
    }

    public struct TMP_CharacterInfo
    {
        public bool isVisible;
        public int materialReferenceIndex;
        public int vertexIndex;
    }

    public struct TMP_MeshInfo
    {
        public Vector3[] vertices;
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public int lineCount;
        public TMP_LineInfo[] lineInfo = new TMP_LineInfo[0];
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
        public TMP_MeshInfo[] meshInfo = new TMP_MeshInfo[0];

        public TMP_MeshInfo[] CopyMeshInfoVertexData() =>
            meshInfo.Select(m => new TMP_MeshInfo { vertices = (Vector3[])m.vertices.Clone() }).ToArray();
    }

    public static class ShaderUtilities
    {
        public static string Keyword_Underlay = "UNDERLAY_ON";
        public static int ID_UnderlaySoftness = 1, ID_UnderlayDilate = 2, ID_UnderlayColor = 3, ID_UnderlayOffsetX = 4, ID_UnderlayOffsetY = 5;
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        private string _text = "";
        public string text { get => _text; set => _text = value ?? ""; }
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; }
        public bool enableWordWrapping { get; set; }
        public bool richText { get; set; } = true;
        public float characterSpacing { get; set; }
        public FontStyles fontStyle { get; set; }
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public int maxVisibleCharacters { get; set; } = 99999;
        public TMP_TextInfo textInfo { get; } = new TMP_TextInfo();
        public Material fontSharedMaterial { get; set; }

        public float alpha
        {
            get => color.a;
            set { var c = color; c.a = value; color = c; }
        }

        public void SetText(string sourceText, bool syncTextInputBox) => text = sourceText;
        /// <summary>
        /// Uses .NET composite formatting, so a TMP-style placeholder such as {0:2}, which TMP
        /// reads as two decimal places, gives a different text here.
        /// </summary>
        public void SetText(string format, float arg0) => text = string.Format(format, arg0);
        public void SetCharArray(char[] sourceText, int start, int length) => text = new string(sourceText, start, length);

        /// <summary>The text as shown: rich-text tags taken out.</summary>
        public string Visible => Untagged(text);

        /// <summary>Rich-text tags taken out of a text.</summary>
        public static string Untagged(string text) => System.Text.RegularExpressions.Regex.Replace(text ?? "", "<[^>]*>", "");

        /// <summary>One line per text line, one quad of four vertices per character.</summary>
        public void ForceMeshUpdate(bool ignoreActiveState, bool forceTextReparsing)
        {
            var shown = Visible;
            var info = textInfo;
            info.characterCount = shown.Length;
            info.characterInfo = new TMP_CharacterInfo[shown.Length];
            var lines = new List<TMP_LineInfo>();
            int start = 0;
            for (int i = 0; i < shown.Length; i++)
            {
                info.characterInfo[i] = new TMP_CharacterInfo { isVisible = !char.IsWhiteSpace(shown[i]), vertexIndex = i * 4 };
                if (shown[i] == '\n') { lines.Add(new TMP_LineInfo { firstCharacterIndex = start, lastCharacterIndex = i }); start = i + 1; }
            }
            lines.Add(new TMP_LineInfo { firstCharacterIndex = start, lastCharacterIndex = Math.Max(start, shown.Length - 1) });
            info.lineInfo = lines.ToArray();
            info.lineCount = lines.Count;
            info.meshInfo = new[] { new TMP_MeshInfo { vertices = new Vector3[shown.Length * 4] } };
        }

        /// <summary>
        /// Does nothing here; TMP pushes the edited vertex data back to the mesh.
        /// </summary>
        public void UpdateVertexData(TMP_VertexDataUpdateFlags flags) { }

        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, 0f, 0f);

        /// <summary>
        /// Sizes come from a fixed 0.6 × fontSize per character and 1.2 × fontSize per line, not
        /// from font metrics; fontSize 36, one 10-character line and width 0 give (216, 43.2).
        /// </summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            var lines = Untagged(text).Split('\n');
            float charWidth = fontSize * 0.6f;
            float longest = lines.Max(line => line.Length) * charWidth;
            int rows = width > 0f ? lines.Sum(line => Math.Max(1, (int)Math.Ceiling(line.Length * charWidth / width))) : lines.Length;
            return new Vector2(width > 0f ? Math.Min(longest, width) : longest, rows * fontSize * 1.2f);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public string text { get; set; } = "";
        public TMP_Text textComponent { get; set; }
    }
}
