// Stand-in for TextMeshPro (TMPro): the text parser and layout behind TMP_Text.textInfo (rich text tags, links,
// line breaking, alignment) with a simple font model: advances and line heights proportional to the point size.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TMPro
{
    public abstract partial class TMP_Text
    {
        private struct Element
        {
            public char c;
            public int sourceIndex;
            public int sourceLength;
            public bool sprite;
            public float size;
            public Color32 color;
            public float extraSpace;
        }

        private struct LinkBuild
        {
            public string id;
            public int idSourceIndex;
            public int firstCharacter;
            public int length;
            public string linkText;
        }

        /// <summary>
        /// Most tags here are consumed and dropped without effect. Only br, sprite, noparse, size,
        /// color, link, the case tags and space change the output. The rest, such as b, i, u,
        /// align, indent, voffset, margin, pos, rotate and mspace, leave the layout unchanged,
        /// whereas TMP applies them to the glyphs and lines.
        /// </summary>
        private static readonly HashSet<string> s_KnownTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "b", "i", "u", "s", "sup", "sub", "mark", "alpha", "font", "font-weight", "material", "gradient", "style",
            "align", "line-height", "line-indent", "indent", "margin", "margin-left", "margin-right", "mspace", "nobr",
            "page", "pos", "rotate", "voffset", "width", "sprite", "br", "color", "size", "link", "noparse",
            "uppercase", "lowercase", "allcaps", "smallcaps", "space", "cspace", "a", "action", "strikethrough", "underline"
        };

        private const float AscenderRatio = 0.8f;
        private const float DescenderRatio = -0.2f;
        private const float LineHeightRatio = 1.2f;

        /// <summary>
        /// Lays the text out in a rect of rectSize (infinite for no limit) and fills info. size is the
        /// extent of the laid-out text without margins.
        /// </summary>
        private void Layout(TMP_TextInfo info, string source, Vector2 rectSize, out Vector2 size, out bool overflowing, out bool truncated, out Bounds textBounds)
        {
            info.textComponent = this;
            List<LinkBuild> links = new List<LinkBuild>();
            List<Element> elems = Parse(source, links);

            float areaWidth = rectSize.x - m_margin.x - m_margin.z;
            float areaHeight = rectSize.y - m_margin.y - m_margin.w;
            bool wrap = enableWordWrapping && !float.IsInfinity(rectSize.x) && areaWidth > 0f;
            float wrapWidth = wrap ? areaWidth : float.PositiveInfinity;

            // ---- line breaking ----
            List<int> lineStarts = new List<int>();
            List<int> lineEnds = new List<int>();
            int lineStart = 0;
            int lastBreak = -1;
            float x = 0f;
            for (int k = 0; k < elems.Count; k++)
            {
                Element e = elems[k];
                if (e.c == '\n')
                {
                    lineStarts.Add(lineStart);
                    lineEnds.Add(k);
                    lineStart = k + 1;
                    lastBreak = -1;
                    x = 0f;
                    continue;
                }
                float w = Advance(e);
                if (wrap && x + w > wrapWidth && k > lineStart && !char.IsWhiteSpace(e.c))
                {
                    int end;
                    if (IsWide(e.c) || lastBreak < lineStart)
                    {
                        end = lastBreak >= lineStart && !IsWide(e.c) ? lastBreak : k - 1;
                    }
                    else
                    {
                        end = lastBreak;
                    }
                    lineStarts.Add(lineStart);
                    lineEnds.Add(end);
                    lineStart = end + 1;
                    lastBreak = -1;
                    x = 0f;
                    for (int j = lineStart; j < k; j++)
                    {
                        x += Advance(elems[j]);
                    }
                }
                x += w;
                if (char.IsWhiteSpace(e.c) || IsWide(e.c))
                {
                    lastBreak = k;
                }
            }
            if (elems.Count > 0 && (lineStart < elems.Count || elems[elems.Count - 1].c == '\n'))
            {
                lineStarts.Add(lineStart);
                lineEnds.Add(elems.Count - 1);
            }

            int lineCount = lineStarts.Count;
            int charCount = elems.Count;

            // ---- line metrics ----
            float[] lineWidth = new float[lineCount];
            float[] linePoint = new float[lineCount];
            float maxWidth = 0f;
            for (int l = 0; l < lineCount; l++)
            {
                float pt = 0f;
                float width = 0f;
                float widthNoTrail = 0f;
                for (int k = lineStarts[l]; k <= lineEnds[l] && k < charCount; k++)
                {
                    Element e = elems[k];
                    if (e.c == '\n')
                    {
                        continue;
                    }
                    pt = Mathf.Max(pt, e.size);
                    width += Advance(e);
                    if (!char.IsWhiteSpace(e.c))
                    {
                        widthNoTrail = width;
                    }
                }
                linePoint[l] = pt > 0f ? pt : m_fontSize;
                lineWidth[l] = widthNoTrail;
                maxWidth = Mathf.Max(maxWidth, widthNoTrail);
            }

            float height = 0f;
            float[] lineTop = new float[lineCount];
            for (int l = 0; l < lineCount; l++)
            {
                lineTop[l] = height;
                float pt = linePoint[l];
                if (l < lineCount - 1)
                {
                    bool paragraph = lineEnds[l] < charCount && elems[lineEnds[l]].c == '\n';
                    height += pt * LineHeightRatio + m_lineSpacing * m_fontSize / 100f + (paragraph ? m_paragraphSpacing * m_fontSize / 100f : 0f);
                }
                else
                {
                    height += pt * (AscenderRatio - DescenderRatio);
                }
            }
            size = new Vector2(maxWidth, height);

            // ---- placement in the rect ----
            Rect rect = new Rect(0f, -rectSize.y, rectSize.x, rectSize.y);
            RectTransform rt = rectTransform;
            if (rt != null && !float.IsInfinity(rectSize.x) && !float.IsInfinity(rectSize.y))
            {
                rect = rt.rect;
            }
            float left = float.IsInfinity(rect.xMin) ? 0f : rect.xMin + m_margin.x;
            float top = float.IsInfinity(rect.yMax) ? 0f : rect.yMax - m_margin.y;
            float verticalOffset = 0f;
            if (!float.IsInfinity(areaHeight))
            {
                // Only Top and Bottom get their own offsets. Every other vertical option,
                // including Baseline, Geometry and Capline, is centred here, while TMP places each
                // of those differently.
                switch (m_VerticalAlignment)
                {
                    case VerticalAlignmentOptions.Top:
                        verticalOffset = 0f;
                        break;
                    case VerticalAlignmentOptions.Bottom:
                        verticalOffset = areaHeight - height;
                        break;
                    default:
                        verticalOffset = (areaHeight - height) * 0.5f;
                        break;
                }
            }

            overflowing = (!float.IsInfinity(areaHeight) && height > areaHeight + 0.01f)
                || (!wrap && !float.IsInfinity(areaWidth) && maxWidth > areaWidth + 0.01f);
            truncated = false;

            // ---- text info ----
            info.Clear();
            info.characterCount = charCount;
            info.lineCount = lineCount;
            // The page count is never more than one. A page tag is swallowed, and the Page
            // overflow mode is not modelled, whereas TMP starts a new page for them.
            info.pageCount = lineCount > 0 ? 1 : 0;
            info.materialCount = 1;
            if (info.characterInfo == null || info.characterInfo.Length < charCount + 1)
            {
                info.characterInfo = new TMP_CharacterInfo[Mathf.NextPowerOfTwo(Mathf.Max(8, charCount + 1))];
            }
            else
            {
                Array.Clear(info.characterInfo, 0, info.characterInfo.Length);
            }
            if (info.lineInfo == null || info.lineInfo.Length < lineCount)
            {
                info.lineInfo = new TMP_LineInfo[Mathf.NextPowerOfTwo(Mathf.Max(2, lineCount))];
            }
            else
            {
                Array.Clear(info.lineInfo, 0, info.lineInfo.Length);
            }

            Color32 vertexColor = color;
            int visibleIndex = 0;
            bool anyVisible = false;
            Vector3 boundsMin = Vector3.zero;
            Vector3 boundsMax = Vector3.zero;
            int[] lineOf = new int[charCount];
            for (int l = 0; l < lineCount; l++)
            {
                float pt = linePoint[l];
                float baseline = top - verticalOffset - lineTop[l] - pt * AscenderRatio;
                float horizontalOffset = 0f;
                if (!float.IsInfinity(areaWidth))
                {
                    // Only Center and Right shift a line. Justified, Flush and Geometry alignment
                    // all fall through to left alignment in this stub, while TMP spreads or places
                    // the line differently.
                    if (m_HorizontalAlignment == HorizontalAlignmentOptions.Center)
                    {
                        horizontalOffset = (areaWidth - lineWidth[l]) * 0.5f;
                    }
                    else if (m_HorizontalAlignment == HorizontalAlignmentOptions.Right)
                    {
                        horizontalOffset = areaWidth - lineWidth[l];
                    }
                }
                bool lineHidden = l >= m_maxVisibleLines;
                // Ellipsis behaves exactly like Truncate here: lines that do not fit are hidden
                // and no ellipsis character is inserted. TMP ends the visible text with an
                // ellipsis. ScrollRect, Page and Linked overflow modes get no special handling.
                if (!float.IsInfinity(areaHeight) && (m_overflowMode == TextOverflowModes.Truncate || m_overflowMode == TextOverflowModes.Ellipsis))
                {
                    float lineBottom = lineTop[l] + pt * (AscenderRatio - DescenderRatio);
                    if (lineBottom > areaHeight + 0.01f && l > 0)
                    {
                        lineHidden = true;
                        truncated = true;
                    }
                }

                TMP_LineInfo li = new TMP_LineInfo
                {
                    firstCharacterIndex = lineStarts[l],
                    lastCharacterIndex = Mathf.Min(lineEnds[l], charCount - 1),
                    firstVisibleCharacterIndex = -1,
                    lastVisibleCharacterIndex = -1,
                    baseline = baseline,
                    ascender = baseline + pt * AscenderRatio,
                    descender = baseline + pt * DescenderRatio,
                    lineHeight = pt * LineHeightRatio,
                    length = lineWidth[l],
                    width = float.IsInfinity(areaWidth) ? lineWidth[l] : areaWidth,
                    marginLeft = m_margin.x,
                    marginRight = m_margin.z,
                    alignment = m_HorizontalAlignment
                };

                float penX = left + horizontalOffset;
                for (int k = lineStarts[l]; k <= lineEnds[l] && k < charCount; k++)
                {
                    Element e = elems[k];
                    lineOf[k] = l;
                    float adv = e.c == '\n' ? 0f : Advance(e);
                    float glyph = adv - e.extraSpace;
                    bool whitespace = char.IsWhiteSpace(e.c) || e.c == '\u200B';
                    bool visible = !whitespace && !lineHidden && k >= m_firstVisibleCharacter && k < m_maxVisibleCharacters;
                    TMP_CharacterInfo ci = new TMP_CharacterInfo
                    {
                        character = e.c,
                        index = e.sourceIndex,
                        stringLength = e.sourceLength,
                        elementType = e.sprite ? TMP_TextElementType.Sprite : TMP_TextElementType.Character,
                        lineNumber = l,
                        pageNumber = 0,
                        materialReferenceIndex = 0,
                        pointSize = e.size,
                        scale = e.size / Mathf.Max(1f, m_fontSize),
                        origin = new Vector3(penX + e.extraSpace, baseline, 0f),
                        xAdvance = penX + adv,
                        ascender = baseline + e.size * AscenderRatio,
                        descender = baseline + e.size * DescenderRatio,
                        baseLine = baseline,
                        color = m_overrideHtmlColors ? vertexColor : Multiply(e.color, vertexColor),
                        style = m_fontStyle,
                        isVisible = visible
                    };
                    float gx = penX + e.extraSpace;
                    ci.bottomLeft = new Vector3(gx, ci.descender, 0f);
                    ci.topLeft = new Vector3(gx, ci.ascender, 0f);
                    ci.topRight = new Vector3(gx + glyph, ci.ascender, 0f);
                    ci.bottomRight = new Vector3(gx + glyph, ci.descender, 0f);
                    if (visible)
                    {
                        ci.vertexIndex = visibleIndex * 4;
                        visibleIndex++;
                        if (!anyVisible)
                        {
                            boundsMin = ci.bottomLeft;
                            boundsMax = ci.topRight;
                            anyVisible = true;
                        }
                        boundsMin = Vector3.Min(boundsMin, ci.bottomLeft);
                        boundsMax = Vector3.Max(boundsMax, ci.topRight);
                        if (li.firstVisibleCharacterIndex < 0)
                        {
                            li.firstVisibleCharacterIndex = k;
                        }
                        li.lastVisibleCharacterIndex = k;
                        li.visibleCharacterCount++;
                    }
                    if (e.c == ' ')
                    {
                        li.spaceCount++;
                        info.spaceCount++;
                    }
                    if (e.sprite)
                    {
                        info.spriteCount++;
                    }
                    li.characterCount++;
                    li.maxAdvance = ci.xAdvance;
                    info.characterInfo[k] = ci;
                    penX += adv;
                }
                if (li.firstVisibleCharacterIndex < 0)
                {
                    li.firstVisibleCharacterIndex = li.firstCharacterIndex;
                    li.lastVisibleCharacterIndex = li.firstCharacterIndex;
                }
                li.lineExtents = new Extents(new Vector2(left + horizontalOffset, li.descender), new Vector2(left + horizontalOffset + lineWidth[l], li.ascender));
                info.lineInfo[l] = li;
            }
            textBounds = anyVisible
                ? new Bounds((boundsMin + boundsMax) * 0.5f, boundsMax - boundsMin)
                : new Bounds(new Vector3(left, top, 0f), Vector3.zero);

            FillWords(info, elems);
            FillLinks(info, links, source);
            FillMesh(info, visibleIndex);
        }

        private List<Element> Parse(string source, List<LinkBuild> links)
        {
            List<Element> elems = new List<Element>(source.Length);
            Stack<float> sizes = new Stack<float>();
            Stack<Color32> colors = new Stack<Color32>();
            Color32 white = new Color32(255, 255, 255, 255);
            bool noparse = false;
            int caseMode = 0;
            int openLink = -1;
            float pendingSpace = 0f;
            float currentSize = m_fontSize;
            Color32 currentColor = white;
            if ((m_fontStyle & FontStyles.UpperCase) != 0 || (m_fontStyle & FontStyles.SmallCaps) != 0)
            {
                caseMode = 1;
            }
            else if ((m_fontStyle & FontStyles.LowerCase) != 0)
            {
                caseMode = 2;
            }

            void Add(char c, int index, int length, bool sprite)
            {
                if (caseMode == 1)
                {
                    c = char.ToUpperInvariant(c);
                }
                else if (caseMode == 2)
                {
                    c = char.ToLowerInvariant(c);
                }
                elems.Add(new Element
                {
                    c = c,
                    sourceIndex = index,
                    sourceLength = length,
                    sprite = sprite,
                    size = currentSize,
                    color = currentColor,
                    extraSpace = pendingSpace
                });
                pendingSpace = 0f;
            }

            for (int i = 0; i < source.Length; i++)
            {
                char ch = source[i];
                if (m_parseCtrlCharacters && ch == '\\' && i + 1 < source.Length && !noparse)
                {
                    char next = source[i + 1];
                    if (next == 'n')
                    {
                        Add('\n', i, 2, false);
                        i++;
                        continue;
                    }
                    if (next == 't')
                    {
                        Add('\t', i, 2, false);
                        i++;
                        continue;
                    }
                    if (next == 'r')
                    {
                        i++;
                        continue;
                    }
                }
                if (ch == '\r')
                {
                    continue;
                }
                if (m_isRichText && ch == '<')
                {
                    int close = source.IndexOf('>', i + 1);
                    if (close > i + 1)
                    {
                        string tag = source.Substring(i + 1, close - i - 1);
                        bool closing = tag.StartsWith("/", StringComparison.Ordinal);
                        string body = closing ? tag.Substring(1) : tag;
                        int cut = body.IndexOfAny(new[] { '=', ' ' });
                        string name = (cut >= 0 ? body.Substring(0, cut) : body).Trim();
                        string value = cut >= 0 && body[cut] == '=' ? body.Substring(cut + 1).Trim().Trim('"', '\'') : string.Empty;
                        if (noparse)
                        {
                            if (closing && name.Equals("noparse", StringComparison.OrdinalIgnoreCase))
                            {
                                noparse = false;
                                i = close;
                                continue;
                            }
                        }
                        else if (name.StartsWith("#", StringComparison.Ordinal) && !closing)
                        {
                            if (TryParseColor(name, out Color32 hex))
                            {
                                colors.Push(currentColor);
                                currentColor = hex;
                                i = close;
                                continue;
                            }
                        }
                        else if (s_KnownTags.Contains(name))
                        {
                            switch (name.ToLowerInvariant())
                            {
                                case "br":
                                    Add('\n', i, close - i + 1, false);
                                    break;
                                case "sprite":
                                    if (!closing)
                                    {
                                        // The sprite name or index in the tag is ignored. Every
                                        // sprite becomes the same private-use character with a
                                        // fixed one-em advance, while TMP takes the glyph and its
                                        // metrics from a sprite asset.
                                        Add((char)0xE000, i, close - i + 1, true);
                                    }
                                    break;
                                case "noparse":
                                    noparse = !closing;
                                    break;
                                case "size":
                                    if (closing)
                                    {
                                        currentSize = sizes.Count > 0 ? sizes.Pop() : m_fontSize;
                                    }
                                    else
                                    {
                                        sizes.Push(currentSize);
                                        currentSize = ParseSize(value, currentSize);
                                    }
                                    break;
                                case "color":
                                    if (closing)
                                    {
                                        currentColor = colors.Count > 0 ? colors.Pop() : white;
                                    }
                                    else if (TryParseColor(value, out Color32 c))
                                    {
                                        colors.Push(currentColor);
                                        currentColor = c;
                                    }
                                    break;
                                case "link":
                                    if (closing)
                                    {
                                        if (openLink >= 0)
                                        {
                                            LinkBuild lb = links[openLink];
                                            lb.length = elems.Count - lb.firstCharacter;
                                            links[openLink] = lb;
                                            openLink = -1;
                                        }
                                    }
                                    else
                                    {
                                        int idIndex = source.IndexOf(value, i, close - i, StringComparison.Ordinal);
                                        links.Add(new LinkBuild { id = value, idSourceIndex = idIndex, firstCharacter = elems.Count, length = 0 });
                                        openLink = links.Count - 1;
                                    }
                                    break;
                                case "uppercase":
                                case "allcaps":
                                case "smallcaps":
                                    caseMode = closing ? 0 : 1;
                                    break;
                                case "lowercase":
                                    caseMode = closing ? 0 : 2;
                                    break;
                                case "space":
                                    if (!closing)
                                    {
                                        pendingSpace += ParseLength(value, currentSize);
                                    }
                                    break;
                            }
                            i = close;
                            continue;
                        }
                    }
                }
                if (char.IsHighSurrogate(ch) && i + 1 < source.Length && char.IsLowSurrogate(source[i + 1]))
                {
                    // One element for a surrogate pair, as TMP counts one character.
                    Add(ch, i, 2, false);
                    i++;
                    continue;
                }
                Add(ch, i, 1, false);
            }
            if (openLink >= 0)
            {
                LinkBuild lb = links[openLink];
                lb.length = elems.Count - lb.firstCharacter;
                links[openLink] = lb;
            }
            return elems;
        }

        private float Advance(Element e)
        {
            float em = e.sprite ? 1f : CharWidth(e.c);
            float adv = em * e.size + m_characterSpacing * e.size / 100f + e.extraSpace;
            if (e.c == ' ')
            {
                adv += m_wordSpacing * e.size / 100f;
            }
            if ((m_fontStyle & FontStyles.Bold) != 0 && !char.IsWhiteSpace(e.c))
            {
                adv += 0.05f * e.size;
            }
            return adv;
        }

        private static float CharWidth(char c)
        {
            if (c == ' ' || c == '\u00A0')
            {
                return 0.25f;
            }
            if (c == '\t')
            {
                return 1f;
            }
            if (c == '\u200B' || c == '\n')
            {
                return 0f;
            }
            if (IsWide(c))
            {
                return 1f;
            }
            if (char.IsUpper(c) || c == 'm' || c == 'w' || c == 'M' || c == 'W')
            {
                return 0.65f;
            }
            if (c == 'i' || c == 'l' || c == '.' || c == ',' || c == '\'' || c == '!' || c == '|' || c == ':' || c == ';')
            {
                return 0.25f;
            }
            return 0.5f;
        }

        private static bool IsWide(char c)
        {
            return (c >= 0x1100 && c <= 0x11FF) || (c >= 0x2E80 && c <= 0x9FFF) || (c >= 0xAC00 && c <= 0xD7A3)
                || (c >= 0xF900 && c <= 0xFAFF) || (c >= 0xFF00 && c <= 0xFF60) || (c >= 0xFFE0 && c <= 0xFFE6)
                || (c >= 0xE000 && c <= 0xF8FF);
        }

        private static Color32 Multiply(Color32 a, Color32 b)
        {
            return new Color32((byte)(a.r * b.r / 255), (byte)(a.g * b.g / 255), (byte)(a.b * b.b / 255), (byte)(a.a * b.a / 255));
        }

        private float ParseSize(string value, float current)
        {
            if (string.IsNullOrEmpty(value))
            {
                return current;
            }
            if (value.EndsWith("%", StringComparison.Ordinal))
            {
                return TryFloat(value.TrimEnd('%'), out float p) ? m_fontSize * p / 100f : current;
            }
            if (value.EndsWith("em", StringComparison.OrdinalIgnoreCase))
            {
                return TryFloat(value.Substring(0, value.Length - 2), out float em) ? m_fontSize * em : current;
            }
            string number = value.EndsWith("px", StringComparison.OrdinalIgnoreCase) ? value.Substring(0, value.Length - 2) : value;
            if (!TryFloat(number, out float v))
            {
                return current;
            }
            if (number.StartsWith("+", StringComparison.Ordinal) || number.StartsWith("-", StringComparison.Ordinal))
            {
                return m_fontSize + v;
            }
            return v;
        }

        private static float ParseLength(string value, float pointSize)
        {
            if (value.EndsWith("em", StringComparison.OrdinalIgnoreCase))
            {
                return TryFloat(value.Substring(0, value.Length - 2), out float em) ? em * pointSize : 0f;
            }
            if (value.EndsWith("%", StringComparison.Ordinal))
            {
                return TryFloat(value.TrimEnd('%'), out float p) ? p / 100f * pointSize : 0f;
            }
            string number = value.EndsWith("px", StringComparison.OrdinalIgnoreCase) ? value.Substring(0, value.Length - 2) : value;
            return TryFloat(number, out float v) ? v : 0f;
        }

        private static bool TryFloat(string s, out float v)
        {
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }

        private static bool TryParseColor(string value, out Color32 color)
        {
            color = new Color32(255, 255, 255, 255);
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }
            if (value[0] == '#')
            {
                string hex = value.Substring(1);
                if (hex.Length == 3 || hex.Length == 4)
                {
                    string expanded = string.Empty;
                    foreach (char h in hex)
                    {
                        expanded += new string(h, 2);
                    }
                    hex = expanded;
                }
                if ((hex.Length != 6 && hex.Length != 8) || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint rgba))
                {
                    return false;
                }
                if (hex.Length == 6)
                {
                    rgba = (rgba << 8) | 0xFF;
                }
                color = new Color32((byte)(rgba >> 24), (byte)(rgba >> 16), (byte)(rgba >> 8), (byte)rgba);
                return true;
            }
            switch (value.ToLowerInvariant())
            {
                case "red": color = new Color32(255, 0, 0, 255); return true;
                case "green": color = new Color32(0, 255, 0, 255); return true;
                case "blue": color = new Color32(0, 0, 255, 255); return true;
                case "yellow": color = new Color32(255, 255, 0, 255); return true;
                case "orange": color = new Color32(255, 128, 0, 255); return true;
                case "purple": color = new Color32(160, 32, 240, 255); return true;
                case "black": color = new Color32(0, 0, 0, 255); return true;
                case "white": color = new Color32(255, 255, 255, 255); return true;
            }
            return false;
        }

        private void FillWords(TMP_TextInfo info, List<Element> elems)
        {
            List<TMP_WordInfo> words = new List<TMP_WordInfo>();
            int start = -1;
            for (int k = 0; k <= elems.Count; k++)
            {
                bool inWord = k < elems.Count && (char.IsLetterOrDigit(elems[k].c) || elems[k].c == '\'' || elems[k].c == '-' || elems[k].c == '_');
                if (inWord && start < 0)
                {
                    start = k;
                }
                else if (!inWord && start >= 0)
                {
                    words.Add(new TMP_WordInfo { textComponent = this, firstCharacterIndex = start, lastCharacterIndex = k - 1, characterCount = k - start });
                    start = -1;
                }
            }
            info.wordCount = words.Count;
            if (info.wordInfo == null || info.wordInfo.Length < words.Count)
            {
                info.wordInfo = new TMP_WordInfo[Mathf.NextPowerOfTwo(Mathf.Max(16, words.Count))];
            }
            else
            {
                Array.Clear(info.wordInfo, 0, info.wordInfo.Length);
            }
            words.CopyTo(info.wordInfo);
        }

        private void FillLinks(TMP_TextInfo info, List<LinkBuild> links, string source)
        {
            info.linkCount = links.Count;
            if (info.linkInfo == null || info.linkInfo.Length < links.Count)
            {
                info.linkInfo = new TMP_LinkInfo[links.Count];
            }
            else
            {
                Array.Clear(info.linkInfo, 0, info.linkInfo.Length);
            }
            for (int i = 0; i < links.Count; i++)
            {
                LinkBuild lb = links[i];
                char[] textChars = new char[lb.length];
                for (int k = 0; k < lb.length; k++)
                {
                    textChars[k] = info.characterInfo[lb.firstCharacter + k].character;
                }
                info.linkInfo[i] = new TMP_LinkInfo
                {
                    textComponent = this,
                    hashCode = lb.id.GetHashCode(),
                    linkIdFirstCharacterIndex = lb.idSourceIndex,
                    linkIdLength = lb.id.Length,
                    linkTextfirstCharacterIndex = lb.firstCharacter,
                    linkTextLength = lb.length,
                    linkID = lb.id,
                    linkText = new string(textChars)
                };
            }
        }

        // Four vertices a visible character: bottom-left, top-left, top-right, bottom-right.
        private void FillMesh(TMP_TextInfo info, int visibleCount)
        {
            if (info.meshInfo == null || info.meshInfo.Length == 0)
            {
                info.meshInfo = new TMP_MeshInfo[1];
            }
            TMP_MeshInfo mi = info.meshInfo[0];
            int size = Mathf.NextPowerOfTwo(Mathf.Max(4, visibleCount * 4));
            if (mi.vertices == null || mi.vertices.Length < visibleCount * 4)
            {
                mi.vertices = new Vector3[size];
                mi.uvs0 = new Vector4[size];
                mi.uvs2 = new Vector2[size];
                mi.colors32 = new Color32[size];
                mi.normals = new Vector3[size];
                mi.tangents = new Vector4[size];
                mi.triangles = new int[size / 4 * 6];
            }
            else
            {
                Array.Clear(mi.vertices, 0, mi.vertices.Length);
                Array.Clear(mi.uvs0, 0, mi.uvs0.Length);
                Array.Clear(mi.colors32, 0, mi.colors32.Length);
            }
            if (mi.mesh == null)
            {
                mi.mesh = new Mesh();
            }
            mi.material = fontSharedMaterial;
            mi.vertexCount = visibleCount * 4;
            VertexGradient g = m_fontColorGradient;
            for (int k = 0; k < info.characterCount; k++)
            {
                TMP_CharacterInfo ci = info.characterInfo[k];
                if (!ci.isVisible)
                {
                    continue;
                }
                int v = ci.vertexIndex;
                mi.vertices[v] = ci.bottomLeft;
                mi.vertices[v + 1] = ci.topLeft;
                mi.vertices[v + 2] = ci.topRight;
                mi.vertices[v + 3] = ci.bottomRight;
                // Every quad gets a fixed unit-square UV rather than the glyph's atlas coordinates
                // that TMP writes. uvs2, normals and tangents are never filled and stay zero,
                // while TMP sets them for each vertex.
                mi.uvs0[v] = new Vector4(0f, 0f, 0f, 0f);
                mi.uvs0[v + 1] = new Vector4(0f, 1f, 0f, 0f);
                mi.uvs0[v + 2] = new Vector4(1f, 1f, 0f, 0f);
                mi.uvs0[v + 3] = new Vector4(1f, 0f, 0f, 0f);
                if (m_enableVertexGradient)
                {
                    mi.colors32[v] = Multiply(ci.color, g.bottomLeft);
                    mi.colors32[v + 1] = Multiply(ci.color, g.topLeft);
                    mi.colors32[v + 2] = Multiply(ci.color, g.topRight);
                    mi.colors32[v + 3] = Multiply(ci.color, g.bottomRight);
                }
                else
                {
                    mi.colors32[v] = ci.color;
                    mi.colors32[v + 1] = ci.color;
                    mi.colors32[v + 2] = ci.color;
                    mi.colors32[v + 3] = ci.color;
                }
                int t = v / 4 * 6;
                mi.triangles[t] = v;
                mi.triangles[t + 1] = v + 1;
                mi.triangles[t + 2] = v + 2;
                mi.triangles[t + 3] = v + 2;
                mi.triangles[t + 4] = v + 3;
                mi.triangles[t + 5] = v;
            }
            info.meshInfo[0] = mi;
        }
    }
}
