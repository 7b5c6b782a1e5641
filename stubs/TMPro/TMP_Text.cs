// Stand-in for TextMeshPro (TMPro): TMP_Text and TextMeshProUGUI. Text is held and laid out with a simple font model
// (advance per character from the point size), so textInfo, preferred sizes, links and lines read back for real.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public abstract partial class TMP_Text : MaskableGraphic
    {
        [SerializeField] protected string m_text = string.Empty;
        [SerializeField] protected TMP_FontAsset m_fontAsset;
        [SerializeField] protected Material m_sharedMaterial;
        [SerializeField] protected float m_fontSize = 36f;
        [SerializeField] protected float m_fontSizeMin = 18f;
        [SerializeField] protected float m_fontSizeMax = 72f;
        [SerializeField] protected bool m_enableAutoSizing;
        [SerializeField] protected FontStyles m_fontStyle = FontStyles.Normal;
        [SerializeField] protected HorizontalAlignmentOptions m_HorizontalAlignment = HorizontalAlignmentOptions.Left;
        [SerializeField] protected VerticalAlignmentOptions m_VerticalAlignment = VerticalAlignmentOptions.Top;
        [SerializeField] protected TextWrappingModes m_TextWrappingMode = TextWrappingModes.Normal;
        [SerializeField] protected TextOverflowModes m_overflowMode = TextOverflowModes.Overflow;
        [SerializeField] protected bool m_isRichText = true;
        [SerializeField] protected bool m_parseCtrlCharacters = true;
        [SerializeField] protected bool m_isRightToLeft;
        [SerializeField] protected Vector4 m_margin = Vector4.zero;
        [SerializeField] protected float m_characterSpacing;
        [SerializeField] protected float m_wordSpacing;
        [SerializeField] protected float m_lineSpacing;
        [SerializeField] protected float m_paragraphSpacing;
        [SerializeField] protected int m_maxVisibleCharacters = 99999;
        [SerializeField] protected int m_maxVisibleWords = 99999;
        [SerializeField] protected int m_maxVisibleLines = 99999;
        [SerializeField] protected int m_firstVisibleCharacter;
        [SerializeField] protected int m_pageToDisplay = 1;
        [SerializeField] protected bool m_overrideHtmlColors;
        [SerializeField] protected bool m_enableVertexGradient;
        [SerializeField] protected VertexGradient m_fontColorGradient = new VertexGradient(Color.white);
        [SerializeField] protected Color32 m_faceColor = new Color32(255, 255, 255, 255);
        [SerializeField] protected Color32 m_outlineColor = new Color32(0, 0, 0, 255);
        [SerializeField] protected float m_outlineWidth;

        [NonSerialized] protected TMP_TextInfo m_textInfo;
        [NonSerialized] private bool m_IsLaidOut;
        [NonSerialized] private bool m_ChangeEventPending;
        [NonSerialized] private Vector2 m_LaidOutRectSize;
        [NonSerialized] private bool m_IsOverflowing;
        [NonSerialized] private bool m_IsTruncated;
        [NonSerialized] private Bounds m_TextBounds;
        [NonSerialized] private Vector2 m_RenderedSize;

        // ---- text ----

        public virtual string text
        {
            get => m_text;
            set
            {
                value = value ?? string.Empty;
                if (m_text == value)
                {
                    return;
                }
                m_text = value;
                SetVerticesDirty();
                SetLayoutDirty();
            }
        }

        public void SetText(string sourceText)
        {
            text = sourceText;
        }

        public void SetText(string sourceText, bool syncTextInputBox)
        {
            text = sourceText;
        }

        public void SetText(StringBuilder sourceText)
        {
            text = sourceText == null ? string.Empty : sourceText.ToString();
        }

        public void SetText(char[] sourceText)
        {
            text = sourceText == null ? string.Empty : new string(sourceText);
        }

        /// <summary>
        /// The text without its rich text tags, as it is shown.
        /// </summary>
        public string GetParsedText()
        {
            TMP_TextInfo info = textInfo;
            StringBuilder sb = new StringBuilder(info.characterCount);
            for (int i = 0; i < info.characterCount; i++)
            {
                sb.Append(info.characterInfo[i].character);
            }
            return sb.ToString();
        }

        // ---- appearance ----

        public TMP_FontAsset font
        {
            get => m_fontAsset;
            set
            {
                if (m_fontAsset == value)
                {
                    return;
                }
                m_fontAsset = value;
                if (value != null && value.material != null)
                {
                    m_sharedMaterial = value.material;
                }
                SetAllDirty();
            }
        }

        public virtual Material fontSharedMaterial
        {
            get => m_sharedMaterial != null ? m_sharedMaterial : (m_fontAsset != null ? m_fontAsset.material : null);
            set
            {
                m_sharedMaterial = value;
                SetMaterialDirty();
            }
        }

        /// <summary>
        /// Returns the shared material itself, so edits made through this property reach every text
        /// that uses it. TMP instead hands back a per-component instance of the material on first
        /// read.
        /// </summary>
        public virtual Material fontMaterial
        {
            get => fontSharedMaterial;
            set => fontSharedMaterial = value;
        }

        public override Material material
        {
            get => fontSharedMaterial != null ? fontSharedMaterial : base.material;
            set => fontSharedMaterial = value;
        }

        public float fontSize
        {
            get => m_fontSize;
            set => SetLayoutValue(ref m_fontSize, value);
        }

        /// <summary>
        /// fontSizeMin and fontSizeMax only store the value here and queue no relayout or rebuild.
        /// TMP marks the text dirty when either one changes.
        /// </summary>
        public float fontSizeMin
        {
            get => m_fontSizeMin;
            set => m_fontSizeMin = value;
        }

        public float fontSizeMax
        {
            get => m_fontSizeMax;
            set => m_fontSizeMax = value;
        }

        public bool enableAutoSizing
        {
            get => m_enableAutoSizing;
            set => SetLayoutValue(ref m_enableAutoSizing, value);
        }

        public FontStyles fontStyle
        {
            get => m_fontStyle;
            set => SetLayoutValue(ref m_fontStyle, value);
        }

        public float alpha
        {
            get => color.a;
            set
            {
                Color c = color;
                c.a = value;
                color = c;
            }
        }

        /// <summary>
        /// Face colour, outline colour and outline width are only stored in this stub and never
        /// reach a material or the mesh. TMP writes them into the font material.
        /// </summary>
        public Color32 faceColor
        {
            get => m_faceColor;
            set => m_faceColor = value;
        }

        public Color32 outlineColor
        {
            get => m_outlineColor;
            set => m_outlineColor = value;
        }

        public float outlineWidth
        {
            get => m_outlineWidth;
            set => m_outlineWidth = value;
        }

        public bool enableVertexGradient
        {
            get => m_enableVertexGradient;
            set
            {
                m_enableVertexGradient = value;
                SetVerticesDirty();
            }
        }

        public VertexGradient colorGradient
        {
            get => m_fontColorGradient;
            set
            {
                m_fontColorGradient = value;
                SetVerticesDirty();
            }
        }

        /// <summary>
        /// When set, the vertex colour wins over the colour tags in the text.
        /// </summary>
        public bool overrideColorTags
        {
            get => m_overrideHtmlColors;
            set
            {
                m_overrideHtmlColors = value;
                SetVerticesDirty();
            }
        }

        // ---- layout options ----

        public TextAlignmentOptions alignment
        {
            get => (TextAlignmentOptions)((int)m_HorizontalAlignment | (int)m_VerticalAlignment);
            set
            {
                m_HorizontalAlignment = (HorizontalAlignmentOptions)((int)value & 0xFF);
                m_VerticalAlignment = (VerticalAlignmentOptions)((int)value & 0xFF00);
                MarkLayoutChanged();
            }
        }

        public HorizontalAlignmentOptions horizontalAlignment
        {
            get => m_HorizontalAlignment;
            set => SetLayoutValue(ref m_HorizontalAlignment, value);
        }

        public VerticalAlignmentOptions verticalAlignment
        {
            get => m_VerticalAlignment;
            set => SetLayoutValue(ref m_VerticalAlignment, value);
        }

        public TextWrappingModes textWrappingMode
        {
            get => m_TextWrappingMode;
            set => SetLayoutValue(ref m_TextWrappingMode, value);
        }

        public bool enableWordWrapping
        {
            get => m_TextWrappingMode == TextWrappingModes.Normal || m_TextWrappingMode == TextWrappingModes.PreserveWhitespace;
            set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
        }

        public TextOverflowModes overflowMode
        {
            get => m_overflowMode;
            set => SetLayoutValue(ref m_overflowMode, value);
        }

        public bool richText
        {
            get => m_isRichText;
            set => SetLayoutValue(ref m_isRichText, value);
        }

        public bool parseCtrlCharacters
        {
            get => m_parseCtrlCharacters;
            set => SetLayoutValue(ref m_parseCtrlCharacters, value);
        }

        public bool isRightToLeftText
        {
            get => m_isRightToLeft;
            set => SetLayoutValue(ref m_isRightToLeft, value);
        }

        /// <summary>
        /// Left, top, right, bottom insets of the text area.
        /// </summary>
        public Vector4 margin
        {
            get => m_margin;
            set => SetLayoutValue(ref m_margin, value);
        }

        public float characterSpacing
        {
            get => m_characterSpacing;
            set => SetLayoutValue(ref m_characterSpacing, value);
        }

        public float wordSpacing
        {
            get => m_wordSpacing;
            set => SetLayoutValue(ref m_wordSpacing, value);
        }

        public float lineSpacing
        {
            get => m_lineSpacing;
            set => SetLayoutValue(ref m_lineSpacing, value);
        }

        public float paragraphSpacing
        {
            get => m_paragraphSpacing;
            set => SetLayoutValue(ref m_paragraphSpacing, value);
        }

        public int maxVisibleCharacters
        {
            get => m_maxVisibleCharacters;
            set => SetLayoutValue(ref m_maxVisibleCharacters, value);
        }

        public int maxVisibleWords
        {
            get => m_maxVisibleWords;
            set => SetLayoutValue(ref m_maxVisibleWords, value);
        }

        public int maxVisibleLines
        {
            get => m_maxVisibleLines;
            set => SetLayoutValue(ref m_maxVisibleLines, value);
        }

        public int firstVisibleCharacter
        {
            get => m_firstVisibleCharacter;
            set => SetLayoutValue(ref m_firstVisibleCharacter, value);
        }

        /// <summary>
        /// Only stores the value and queues no relayout. TMP marks the text for rebuild when the
        /// page changes.
        /// </summary>
        public int pageToDisplay
        {
            get => m_pageToDisplay;
            set => m_pageToDisplay = value;
        }

        // ---- results ----

        /// <summary>
        /// The layout of the current text. TMP fills it when the mesh is built; here a stale layout is
        /// rebuilt when read.
        /// </summary>
        public TMP_TextInfo textInfo
        {
            get
            {
                EnsureLaidOut();
                return m_textInfo;
            }
        }

        public bool havePropertiesChanged
        {
            get => !m_IsLaidOut;
            set
            {
                if (value)
                {
                    MarkLayoutChanged();
                }
            }
        }

        public bool isTextOverflowing
        {
            get
            {
                EnsureLaidOut();
                return m_IsOverflowing;
            }
        }

        public bool isTextTruncated
        {
            get
            {
                EnsureLaidOut();
                return m_IsTruncated;
            }
        }

        public Bounds textBounds
        {
            get
            {
                EnsureLaidOut();
                return m_TextBounds;
            }
        }

        public Bounds bounds => textBounds;

        public float renderedWidth
        {
            get
            {
                EnsureLaidOut();
                return m_RenderedSize.x;
            }
        }

        public float renderedHeight
        {
            get
            {
                EnsureLaidOut();
                return m_RenderedSize.y;
            }
        }

        /// <summary>
        /// The width the text needs without wrapping, margins included.
        /// </summary>
        public float preferredWidth => GetPreferredValues(m_text, float.PositiveInfinity, float.PositiveInfinity).x;

        /// <summary>
        /// The height the text needs when wrapped at the current width, margins included.
        /// </summary>
        public float preferredHeight => GetPreferredValues(m_text, CurrentRectSize().x, float.PositiveInfinity).y;

        public Vector2 GetPreferredValues()
        {
            return new Vector2(preferredWidth, preferredHeight);
        }

        public Vector2 GetPreferredValues(float width, float height)
        {
            return GetPreferredValues(m_text, width, height);
        }

        public Vector2 GetPreferredValues(string text)
        {
            return new Vector2(GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity).x,
                GetPreferredValues(text, CurrentRectSize().x, float.PositiveInfinity).y);
        }

        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            TMP_TextInfo scratch = new TMP_TextInfo(this);
            Layout(scratch, text ?? string.Empty, new Vector2(width, height), out Vector2 size, out _, out _, out _);
            return new Vector2(size.x + m_margin.x + m_margin.z, size.y + m_margin.y + m_margin.w);
        }

        public TMP_TextInfo GetTextInfo(string text)
        {
            TMP_TextInfo info = new TMP_TextInfo(this);
            Layout(info, text ?? string.Empty, CurrentRectSize(), out _, out _, out _, out _);
            return info;
        }

        // ---- mesh ----

        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            // forceTextReparsing is ignored here. Every call that gets past this check lays the
            // whole text out again from m_text and raises the text-changed event.
            if (!ignoreActiveState && !isActiveAndEnabled)
            {
                return;
            }
            GenerateTextMesh();
        }

        /// <summary>
        /// Copies only vertices and colours into the mesh and hands it to no canvas renderer, so
        /// the change is not drawn. TMP also copies the UVs and sets the mesh on the
        /// CanvasRenderer.
        /// </summary>
        public virtual void UpdateGeometry(Mesh mesh, int index)
        {
            if (mesh == null || m_textInfo == null || index < 0 || index >= m_textInfo.meshInfo.Length)
            {
                return;
            }
            TMP_MeshInfo mi = m_textInfo.meshInfo[index];
            mesh.vertices = mi.vertices;
            mesh.colors32 = mi.colors32;
        }

        /// <summary>
        /// Both overloads have empty bodies in this stub. In TMP they push the edited
        /// textInfo.meshInfo vertex data to the meshes and their renderers.
        /// </summary>
        public virtual void UpdateVertexData()
        {
        }

        public virtual void UpdateVertexData(TMP_VertexDataUpdateFlags flags)
        {
        }

        /// <summary>
        /// Only resets the textInfo counts and clears no mesh. TMP also empties the rendered mesh.
        /// </summary>
        public virtual void ClearMesh()
        {
            if (m_textInfo != null)
            {
                m_textInfo.Clear();
            }
        }

        public override void SetVerticesDirty()
        {
            MarkLayoutChanged();
        }

        public override void SetLayoutDirty()
        {
            MarkLayoutChanged();
            base.SetLayoutDirty();
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            MarkLayoutChanged();
        }

        // ---- internals ----

        private void SetLayoutValue<T>(ref T field, T value)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return;
            }
            field = value;
            MarkLayoutChanged();
            if (IsActive())
            {
                LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
            }
        }

        private void MarkLayoutChanged()
        {
            m_IsLaidOut = false;
            m_ChangeEventPending = true;
            TMP_UpdateManager.RegisterForRebuild(this);
        }

        private Vector2 CurrentRectSize()
        {
            RectTransform rt = rectTransform;
            return rt == null ? Vector2.zero : rt.rect.size;
        }

        private void EnsureLaidOut()
        {
            if (m_textInfo == null || !m_IsLaidOut || CurrentRectSize() != m_LaidOutRectSize)
            {
                LayoutIntoTextInfo();
            }
        }

        private void LayoutIntoTextInfo()
        {
            if (m_textInfo == null)
            {
                m_textInfo = new TMP_TextInfo(this);
            }
            m_LaidOutRectSize = CurrentRectSize();
            Layout(m_textInfo, m_text, m_LaidOutRectSize, out Vector2 size, out m_IsOverflowing, out m_IsTruncated, out m_TextBounds);
            m_RenderedSize = size;
            m_IsLaidOut = true;
        }

        /// <summary>
        /// Rebuilds the layout and raises TEXT_CHANGED_EVENT, as TMP does each time it builds the mesh.
        /// </summary>
        internal void GenerateTextMesh()
        {
            LayoutIntoTextInfo();
            m_ChangeEventPending = false;
            TMPro_EventManager.ON_TEXT_CHANGED(this);
        }

        internal void RebuildIfPending()
        {
            if (this == null || !isActiveAndEnabled)
            {
                return;
            }
            if (m_ChangeEventPending || !m_IsLaidOut)
            {
                GenerateTextMesh();
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text, ILayoutElement
    {
        public virtual void CalculateLayoutInputHorizontal()
        {
        }

        public virtual void CalculateLayoutInputVertical()
        {
        }

        public virtual float minWidth => 0f;
        public virtual float minHeight => 0f;
        public virtual float flexibleWidth => -1f;
        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 0;
    }

    /// <summary>
    /// Builds the meshes of the texts changed this frame at the end of the frame, as TMP does before rendering.
    /// </summary>
    internal static class TMP_UpdateManager
    {
        private static readonly List<TMP_Text> s_Pending = new List<TMP_Text>();
        private static bool s_Hooked;

        public static void RegisterForRebuild(TMP_Text text)
        {
            if (!s_Pending.Contains(text))
            {
                s_Pending.Add(text);
            }
            if (!s_Hooked)
            {
                s_Hooked = true;
                EngineLoop.EndOfFrame += Run;
                EngineLoop.Resetting += () => s_Pending.Clear();
            }
        }

        private static void Run()
        {
            if (s_Pending.Count == 0)
            {
                return;
            }
            TMP_Text[] texts = s_Pending.ToArray();
            s_Pending.Clear();
            foreach (TMP_Text t in texts)
            {
                try
                {
                    t.RebuildIfPending();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }
}
