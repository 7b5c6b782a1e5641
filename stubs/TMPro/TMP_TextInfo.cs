// Stand-in for TextMeshPro (TMPro): TMP_TextInfo and its character, line, word, link and mesh records, filled by the
// stand-in's text layout.
using UnityEngine;

namespace TMPro
{
    public struct VertexGradient
    {
        public Color topLeft;
        public Color topRight;
        public Color bottomLeft;
        public Color bottomRight;

        public VertexGradient(Color color)
        {
            topLeft = color;
            topRight = color;
            bottomLeft = color;
            bottomRight = color;
        }

        public VertexGradient(Color color0, Color color1, Color color2, Color color3)
        {
            topLeft = color0;
            topRight = color1;
            bottomLeft = color2;
            bottomRight = color3;
        }
    }

    public struct Extents
    {
        public Vector2 min;
        public Vector2 max;

        public Extents(Vector2 min, Vector2 max)
        {
            this.min = min;
            this.max = max;
        }
    }

    public struct TMP_CharacterInfo
    {
        public char character;
        public int index;
        public int stringLength;
        public TMP_TextElementType elementType;
        public int pageNumber;
        public int lineNumber;
        public int materialReferenceIndex;
        public int vertexIndex;
        public bool isVisible;
        public Vector3 bottomLeft;
        public Vector3 topLeft;
        public Vector3 topRight;
        public Vector3 bottomRight;
        public Vector3 origin;
        public float xAdvance;
        public float ascender;
        public float baseLine;
        public float descender;
        public float pointSize;
        public float scale;
        public Color32 color;
        public FontStyles style;
    }

    public struct TMP_LineInfo
    {
        public int characterCount;
        public int visibleCharacterCount;
        public int spaceCount;
        public int wordCount;
        public int firstCharacterIndex;
        public int firstVisibleCharacterIndex;
        public int lastCharacterIndex;
        public int lastVisibleCharacterIndex;
        public float length;
        public float lineHeight;
        public float ascender;
        public float baseline;
        public float descender;
        public float maxAdvance;
        public float width;
        public float marginLeft;
        public float marginRight;
        public HorizontalAlignmentOptions alignment;
        public Extents lineExtents;
    }

    public struct TMP_WordInfo
    {
        public TMP_Text textComponent;
        public int firstCharacterIndex;
        public int lastCharacterIndex;
        public int characterCount;

        public string GetWord()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            TMP_CharacterInfo[] info = textComponent.textInfo.characterInfo;
            for (int i = firstCharacterIndex; i < lastCharacterIndex + 1; i++)
            {
                sb.Append(info[i].character);
            }
            return sb.ToString();
        }
    }

    public struct TMP_LinkInfo
    {
        public TMP_Text textComponent;
        public int hashCode;
        public int linkIdFirstCharacterIndex;
        public int linkIdLength;
        public int linkTextfirstCharacterIndex;
        public int linkTextLength;
        internal string linkID;
        internal string linkText;

        /// <summary>
        /// Returns the stored string, or empty when unset, and ignores linkIdLength; TMP builds the
        /// ID from its character buffer cut to linkIdLength.
        /// </summary>
        public string GetLinkID()
        {
            return linkID ?? string.Empty;
        }

        /// <summary>
        /// Returns the stored text, or empty when unset; TMP instead reads linkTextLength
        /// characters from characterInfo, starting at linkTextfirstCharacterIndex.
        /// </summary>
        public string GetLinkText()
        {
            return linkText ?? string.Empty;
        }
    }

    public struct TMP_MeshInfo
    {
        public Mesh mesh;
        public int vertexCount;
        public Vector3[] vertices;
        public Vector3[] normals;
        public Vector4[] tangents;
        public Vector4[] uvs0;
        public Vector2[] uvs2;
        public Color32[] colors32;
        public int[] triangles;
        public Material material;
    }

    public class TMP_TextInfo
    {
        public TMP_Text textComponent;

        public int characterCount;
        public int spriteCount;
        public int spaceCount;
        public int wordCount;
        public int linkCount;
        public int lineCount;
        public int pageCount;
        public int materialCount;

        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[8];
        public TMP_WordInfo[] wordInfo = new TMP_WordInfo[16];
        public TMP_LinkInfo[] linkInfo = new TMP_LinkInfo[0];
        public TMP_LineInfo[] lineInfo = new TMP_LineInfo[2];
        public TMP_MeshInfo[] meshInfo = new TMP_MeshInfo[1];

        public TMP_TextInfo()
        {
        }

        public TMP_TextInfo(TMP_Text textComponent)
        {
            this.textComponent = textComponent;
        }

        /// <summary>
        /// Only the counts are zeroed; TMP's Clear also sets each meshInfo entry's vertexCount to
        /// zero, which this stub leaves unchanged.
        /// </summary>
        public void Clear()
        {
            characterCount = 0;
            spaceCount = 0;
            wordCount = 0;
            linkCount = 0;
            lineCount = 0;
            pageCount = 0;
            spriteCount = 0;
        }

        /// <summary>
        /// A copy of each mesh's vertex data, as TMP returns it for effects that restore the originals.
        /// </summary>
        public TMP_MeshInfo[] CopyMeshInfoVertexData()
        {
            // Each call allocates fresh clones, whereas TMP refills one cached array and returns
            // it every time; mesh, normals, tangents and triangles stay shared with the originals,
            // and null arrays stay null.
            TMP_MeshInfo[] copy = new TMP_MeshInfo[meshInfo.Length];
            for (int i = 0; i < meshInfo.Length; i++)
            {
                copy[i] = meshInfo[i];
                copy[i].vertices = (Vector3[])meshInfo[i].vertices?.Clone();
                copy[i].uvs0 = (Vector4[])meshInfo[i].uvs0?.Clone();
                copy[i].uvs2 = (Vector2[])meshInfo[i].uvs2?.Clone();
                copy[i].colors32 = (Color32[])meshInfo[i].colors32?.Clone();
            }
            return copy;
        }
    }
}
