// Stand-in for TMPro's TMP_TextInfo / TMP_CharacterInfo / TMP_LineInfo / TMP_LinkInfo, filled by a plain
// layout estimate (no glyph data): width from font size (full width for CJK), line height 1.2 em.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace TMPro
{
    public struct TMP_CharacterInfo
    {
        public int lineNumber;
        public bool isVisible;
        public float origin;
        public float xAdvance;
        public float ascender;
        public float descender;
        public Vector3 bottomLeft;
        public Vector3 topRight;
    }

    public struct TMP_LineInfo
    {
        public int firstCharacterIndex;
        public int lastCharacterIndex;
        public float ascender;
        public float descender;
        internal float width;
    }

    public struct TMP_LinkInfo
    {
        public int linkTextfirstCharacterIndex;
        public int linkTextLength;
        internal string linkId;

        public string GetLinkID() => linkId ?? string.Empty;
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public int lineCount;
        public int linkCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[8];
        public TMP_LineInfo[] lineInfo = new TMP_LineInfo[1];
        public TMP_LinkInfo[] linkInfo = new TMP_LinkInfo[0];

    }

    // The estimate that stands in for TextMeshPro's glyph layout.
    internal static class TextLayout
    {
        internal struct Settings
        {
            public float fontSize, characterSpacing;
            public bool richText, wrap;
            public Rect box;                  // the rect inside the margins, in local coordinates
            public HorizontalAlignmentOptions horizontal;
            public VerticalAlignmentOptions vertical;
        }

        internal static float CharWidth(char c, float fontSize)
        {
            if (c == '\u200B' || c == '\n' || c == '\r') return 0f;
            if (c >= 0x1100 && (c <= 0x115F || (c >= 0x2E80 && c <= 0xA4CF) || (c >= 0xAC00 && c <= 0xD7A3) ||
                (c >= 0xF900 && c <= 0xFAFF) || (c >= 0xFE30 && c <= 0xFE4F) || (c >= 0xFF00 && c <= 0xFF60) ||
                (c >= 0xFFE0 && c <= 0xFFE6) || char.IsSurrogate(c)))
                return fontSize;
            return fontSize * 0.5f;
        }


        // Strips rich-text tags, keeping <br> as a newline and recording <link> spans.
        internal static string Parse(string text, bool richText, List<TMP_LinkInfo> links)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            if (!richText || text.IndexOf('<') < 0) return text;
            var sb = new StringBuilder(text.Length);
            int openLink = -1;
            string openId = null;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                int close = c == '<' ? text.IndexOf('>', i + 1) : -1;
                // Any span that passes IsTag is removed, even a tag name TMP does not know, unlike
                // TMP, which shows unknown tags as literal text.
                if (close > i + 1 && IsTag(text, i + 1, close))
                {
                    string tag = text.Substring(i + 1, close - i - 1).Trim();
                    string lower = tag.ToLowerInvariant();
                    if (lower == "br") sb.Append('\n');
                    else if (lower.StartsWith("link"))
                    {
                        int eq = tag.IndexOf('=');
                        openId = eq >= 0 ? tag.Substring(eq + 1).Trim().Trim('"', '\'') : string.Empty;
                        openLink = sb.Length;
                    }
                    else if (lower == "/link" && openLink >= 0)
                    {
                        links.Add(new TMP_LinkInfo { linkId = openId, linkTextfirstCharacterIndex = openLink, linkTextLength = sb.Length - openLink });
                        openLink = -1;
                    }
                    i = close;
                    continue;
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        static bool IsTag(string text, int start, int end)
        {
            char first = text[start];
            if (!(char.IsLetter(first) || first == '/' || first == '#')) return false;
            for (int i = start; i < end; i++)
                if (text[i] == '<' || text[i] == '\n') return false;
            return true;
        }

        // Lays out the characters; returns the size of the laid-out block.
        internal static Vector2 Run(string text, Settings s, TMP_TextInfo info)
        {
            var links = new List<TMP_LinkInfo>();
            string chars = Parse(text, s.richText, links);
            int n = chars.Length;
            var lineOf = new int[n];
            var xOf = new float[n];
            var lineStarts = new List<int> { 0 };
            var lineWidths = new List<float>();
            float wrapWidth = s.wrap && s.box.width > 0f ? s.box.width : float.PositiveInfinity;
            float spacing = s.fontSize * 0.01f * s.characterSpacing;
            float x = 0f;
            int line = 0;
            for (int i = 0; i < n; i++)
            {
                char c = chars[i];
                float w = CharWidth(c, s.fontSize);
                if (c == '\n')
                {
                    lineOf[i] = line; xOf[i] = x;
                    lineWidths.Add(x);
                    line++; x = 0f; lineStarts.Add(i + 1);
                    continue;
                }
                if (x > 0f && x + w > wrapWidth + 0.001f && !char.IsWhiteSpace(c))
                {
                    int start = lineStarts[line];
                    int space = chars.LastIndexOf(' ', i - 1, i - start);
                    int breakAt = space > start ? space + 1 : i;
                    lineWidths.Add(breakAt > start ? xOf[breakAt - 1] + CharWidth(chars[breakAt - 1], s.fontSize) : 0f);
                    line++; lineStarts.Add(breakAt);
                    x = 0f;
                    for (int j = breakAt; j < i; j++)
                    {
                        lineOf[j] = line; xOf[j] = x;
                        x += CharWidth(chars[j], s.fontSize) + spacing;
                    }
                }
                lineOf[i] = line; xOf[i] = x;
                x += w + spacing;
            }
            lineWidths.Add(x);
            int lineCount = n == 0 ? 0 : line + 1;
            float lineHeight = s.fontSize * 1.2f;
            float ascent = s.fontSize * 0.8f, descent = -s.fontSize * 0.2f;
            float blockWidth = 0f;
            for (int l = 0; l < lineCount; l++) blockWidth = Math.Max(blockWidth, lineWidths[l]);
            float blockHeight = lineCount == 0 ? 0f : lineCount * lineHeight;
            if (info == null) return new Vector2(blockWidth, blockHeight);

            float top = s.vertical == VerticalAlignmentOptions.Bottom ? s.box.yMin + blockHeight
                : s.vertical == VerticalAlignmentOptions.Middle ? s.box.center.y + blockHeight * 0.5f
                : s.box.yMax;
            if (info.characterInfo.Length < n) info.characterInfo = new TMP_CharacterInfo[Math.Max(n, info.characterInfo.Length * 2)];
            if (info.lineInfo.Length < Math.Max(1, lineCount)) info.lineInfo = new TMP_LineInfo[Math.Max(lineCount, info.lineInfo.Length * 2)];
            for (int l = 0; l < lineCount; l++)
            {
                float baseline = top - ascent - l * lineHeight;
                info.lineInfo[l] = new TMP_LineInfo
                {
                    firstCharacterIndex = lineStarts[l],
                    lastCharacterIndex = (l + 1 < lineCount ? lineStarts[l + 1] : n) - 1,
                    width = lineWidths[l],
                    ascender = baseline + ascent,
                    descender = baseline + descent
                };
            }
            for (int i = 0; i < n; i++)
            {
                char c = chars[i];
                var ln = info.lineInfo[lineOf[i]];
                float left = s.horizontal == HorizontalAlignmentOptions.Right ? s.box.xMax - ln.width
                    : s.horizontal == HorizontalAlignmentOptions.Center ? s.box.center.x - ln.width * 0.5f
                    : s.box.xMin;
                float x0 = left + xOf[i], x1 = x0 + CharWidth(c, s.fontSize);
                info.characterInfo[i] = new TMP_CharacterInfo
                {
                    lineNumber = lineOf[i], isVisible = !char.IsWhiteSpace(c) && c != '\u200B',
                    origin = x0, xAdvance = x1, ascender = ln.ascender, descender = ln.descender,
                    bottomLeft = new Vector3(x0, ln.descender, 0f), topRight = new Vector3(x1, ln.ascender, 0f)
                };
            }
            info.characterCount = n;
            info.lineCount = lineCount;
            info.linkCount = links.Count;
            info.linkInfo = links.ToArray();
            return new Vector2(blockWidth, blockHeight);
        }
    }
}
