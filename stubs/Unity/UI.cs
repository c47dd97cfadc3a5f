// Stand-in for the engine's UI (Canvas, UnityEngine.UI, EventSystems) and TextMeshPro: components keep what is set; text lays out on a fixed glyph width.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace UnityEngine
{
    public class Canvas : Behaviour
    {
        // Nothing is laid out ahead of drawing, so there is nothing to bring up to date.
        public static void ForceUpdateCanvases() { }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

    public class CanvasRenderer : Component { }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public Material material { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }

    public class Button : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
    }

    public class CanvasScaler : MonoBehaviour { }
}

namespace UnityEngine.EventSystems
{
    // src imports the namespace; nothing in it is driven.
    public class EventSystem : MonoBehaviour { }
}

namespace TMPro
{
    [Flags] public enum FontStyles { Normal = 0, Bold = 1 }
    public enum FontWeight { Regular = 400, Medium = 500, Bold = 700 }
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, MidlineLeft, MidlineRight, Center }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow, Ellipsis }
    [Flags] public enum TMP_VertexDataUpdateFlags { Vertices = 1 }

    public class TMP_FontAsset : ScriptableObject { }

    public struct TMP_CharacterInfo
    {
        public char character;
        public bool isVisible;
        public int lineNumber, vertexIndex, materialReferenceIndex;
        public Vector3 bottomLeft, topLeft, topRight, bottomRight;
    }

    public struct TMP_LineInfo
    {
        public int characterCount, visibleCharacterCount, firstCharacterIndex, lastCharacterIndex, firstVisibleCharacterIndex, lastVisibleCharacterIndex;
        public float width;
    }

    public struct TMP_MeshInfo
    {
        public Vector3[] vertices;
    }

    public class TMP_TextInfo
    {
        public int characterCount, lineCount;
        public TMP_CharacterInfo[] characterInfo;
        public TMP_LineInfo[] lineInfo;
        public TMP_MeshInfo[] meshInfo;
    }

    public class TMP_Text : Graphic
    {
        // Every character is this share of the font size wide; a line is one font size high.
        public const float GlyphWidth = 0.5f;
        /// <summary>
        /// Any text between angle brackets is stripped, so an unknown tag vanishes here, whereas
        /// TextMeshPro shows tags it does not recognise as plain text.
        /// </summary>
        private static readonly Regex RichTextTag = new("<[^<>]*>");
        private string content = "";
        private TMP_TextInfo info;

        /// <summary>
        /// Setting text drops the cached layout, so the next textInfo read lays it out again; in
        /// TextMeshPro, textInfo changes only when the mesh is rebuilt.
        /// </summary>
        public string text { get => content; set { content = value ?? ""; info = null; } }
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        /// <summary>
        /// Font style, weight, auto-sizing, wrapping, overflow and line spacing are stored but
        /// never read by Layout or GetPreferredValues, whereas TextMeshPro applies them.
        /// </summary>
        public FontStyles fontStyle { get; set; }
        public FontWeight fontWeight { get; set; } = FontWeight.Regular;
        public TextAlignmentOptions alignment { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public float lineSpacing { get; set; }

        private static string[] Lines(string s) { s = RichTextTag.Replace(s ?? "", ""); return s.Length == 0 ? Array.Empty<string>() : s.Split('\n'); }
        public Vector2 GetPreferredValues(string s)
        {
            string[] lines = Lines(s);
            int longest = 0;
            foreach (string l in lines) longest = Math.Max(longest, l.Length);
            return new Vector2(longest * fontSize * GlyphWidth, lines.Length * fontSize);
        }
        public float preferredWidth => GetPreferredValues(content).x;

        public TMP_TextInfo textInfo => info ??= Layout();
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) => info = Layout();
        // The glyph quads are textInfo's vertices themselves; there is no mesh to push them to.
        public void UpdateVertexData(TMP_VertexDataUpdateFlags flags) { }

        // Rich-text tags are dropped; lines break at '\n' only; each line is placed in the rect by the alignment.
        private TMP_TextInfo Layout()
        {
            string[] lines = Lines(content);
            float gw = fontSize * GlyphWidth, lh = fontSize, blockHeight = lines.Length * lh;
            Rect r = rectTransform != null ? rectTransform.rect : default;
            string a = alignment.ToString();
            float top = a.StartsWith("Top") ? r.yMax : a.StartsWith("Bottom") ? r.yMin + blockHeight : r.center.y + blockHeight / 2f;
            var chars = new List<TMP_CharacterInfo>();
            var lineInfo = new TMP_LineInfo[lines.Length];
            var vertices = new List<Vector3>();
            for (int li = 0; li < lines.Length; li++)
            {
                string line = li < lines.Length - 1 ? lines[li] + "\n" : lines[li];
                float width = lines[li].Length * gw, y1 = top - li * lh, y0 = y1 - lh;
                float x0 = a.EndsWith("Left") ? r.xMin : a.EndsWith("Right") ? r.xMax - width : r.center.x - width / 2f;
                var l = new TMP_LineInfo { firstCharacterIndex = chars.Count, firstVisibleCharacterIndex = -1, lastVisibleCharacterIndex = -1, width = width };
                for (int k = 0; k < line.Length; k++)
                {
                    bool visible = !char.IsWhiteSpace(line[k]);
                    var c = new TMP_CharacterInfo
                    {
                        character = line[k], isVisible = visible, lineNumber = li, vertexIndex = vertices.Count,
                        bottomLeft = new Vector3(x0 + k * gw, y0, 0f), topLeft = new Vector3(x0 + k * gw, y1, 0f),
                        topRight = new Vector3(x0 + (k + 1) * gw, y1, 0f), bottomRight = new Vector3(x0 + (k + 1) * gw, y0, 0f),
                    };
                    if (visible)
                    {
                        vertices.AddRange(new[] { c.bottomLeft, c.topLeft, c.topRight, c.bottomRight });
                        if (l.firstVisibleCharacterIndex < 0) l.firstVisibleCharacterIndex = chars.Count;
                        l.lastVisibleCharacterIndex = chars.Count;
                        l.visibleCharacterCount++;
                    }
                    chars.Add(c);
                }
                l.characterCount = line.Length;
                l.lastCharacterIndex = chars.Count - 1;
                lineInfo[li] = l;
            }
            return new TMP_TextInfo
            {
                characterCount = chars.Count, lineCount = lines.Length, characterInfo = chars.ToArray(), lineInfo = lineInfo,
                meshInfo = new[] { new TMP_MeshInfo { vertices = vertices.ToArray() } },
            };
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
