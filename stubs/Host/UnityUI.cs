/*
 * Stand-in for Unity UI and TextMeshPro: graphics with colours, images with sprites, buttons with
 * their click event, layout groups (present, laying nothing out), and text components with the
 * styling the mod sets. GetPreferredValues estimates a text's size honestly from its length, font
 * size and the width it wraps in. Nothing is drawn.
 */
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite;
        public Type type;
        public bool preserveAspect;
    }

    public class Selectable : MonoBehaviour { public bool interactable = true; }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
        /// <summary>What a click does: the click event, when the button can be used.</summary>
        public void Press() { if (isActiveAndEnabled && interactable) onClick.Invoke(); }
    }

    public abstract class LayoutGroup : MonoBehaviour { }
    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup { public float spacing; }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
}

namespace TMPro
{
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }
    public enum HorizontalAlignmentOptions { Left = 1, Center = 2, Right = 4, Justified = 8, Flush = 16, Geometry = 32 }
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight }

    public abstract class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        private static readonly Regex Tags = new Regex("<[^>]*>", RegexOptions.Compiled);
        public string text = "";
        public float fontSize = 36f, fontSizeMin = 18f, fontSizeMax = 72f;
        public bool enableAutoSizing;
        public FontStyles fontStyle;
        public TextOverflowModes overflowMode;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public Vector4 margin;

        public HorizontalAlignmentOptions horizontalAlignment => alignment switch
        {
            TextAlignmentOptions.TopRight or TextAlignmentOptions.Right or TextAlignmentOptions.BottomRight => HorizontalAlignmentOptions.Right,
            TextAlignmentOptions.Top or TextAlignmentOptions.Center or TextAlignmentOptions.Bottom => HorizontalAlignmentOptions.Center,
            _ => HorizontalAlignmentOptions.Left,
        };

        /// <summary>
        /// An estimate: tags take no room, a character is half the font size wide and a line 1.2
        /// font sizes high; wrapping splits a line at the given width (0 means no limit).
        /// </summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            float charWidth = fontSize * 0.5f;
            int perLine = width > 0f ? Math.Max(1, (int)(width / charWidth)) : int.MaxValue;
            int lines = 0, longest = 0;
            foreach (var line in Tags.Replace(text ?? "", "").Split('\n'))
            {
                lines += Math.Max(1, (line.Length + perLine - 1) / perLine);
                longest = Math.Max(longest, Math.Min(line.Length, perLine));
            }
            return new Vector2(longest * charWidth, lines * fontSize * 1.2f);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
