/*
 * Randomly distorts single characters of a TextMeshPro text by editing its generated mesh arrays.
 * After the first frame, and whenever the text changes, it snapshots the four UVs, vertices and
 * colours of each visible character. A coroutine then restores last tick's glitched characters on
 * each tick, picks new ones and commits the arrays to the meshes. Disabling or pausing stops the
 * routine and writes the snapshots back.
 */
using System.Collections;
using UnityEngine;
using TMPro;

[RequireComponent(typeof(TMP_Text))]
public class TMPGlitchEffect : MonoBehaviour
{
    [Header("References")]
    private TMP_Text _text;
    private TMP_TextInfo _textInfo;

    [Header("Glitch Timing")]
    [Tooltip("글리치 업데이트 주기 (초)")]
    public float glitchInterval = 0.05f;

    [Tooltip("글리치가 지속되는 최대 시간 (초)")]
    public float glitchDuration = 0.08f;

    [Header("Glitch Probability")]
    [Range(0, 1)]
    [Tooltip("매 주기마다 각 글자에 글리치가 발생할 확률")]
    public float glitchChance = 0.25f;

    [Tooltip("동시에 글리치될 수 있는 최대 글자 수")]
    public int maxGlitchedChars = 4;

    [Header("Effect Types")]
    public bool enableUVFlip = true;
    public bool enableVertexJitter = true;
    public bool enableColorShift = true;

    [Header("Vertex Jitter")]
    [Tooltip("버텍스 흔들기 최대 픽셀 범위")]
    public float jitterAmount = 3f;

    [Header("Color Shift")]
    [Tooltip("RGB 채널 오프셋 최대 범위 (0~1)")]
    public float colorShiftAmount = 0.15f;

    /// <summary>
    /// Marks which characters the last tick changed, so only those are restored. The snapshot
    /// arrays are indexed by character and stay null for invisible ones.
    /// </summary>
    private bool[] _isGlitched;
    private Vector4[][] _originalUVs;
    private Vector3[][] _originalVertices;
    private Color32[][] _originalColors;
    private bool _initialized;
    private bool _isUpdating;

    void Awake()
    {
        _text = GetComponent<TMP_Text>();
    }

    // ── 생명주기 ──────────────────────────────────────────────

    void OnEnable()
    {
        TMPro_EventManager.TEXT_CHANGED_EVENT.Add(OnTextChanged);
        StartCoroutine(GlitchRoutine());
    }

    void OnDisable()
    {
        TMPro_EventManager.TEXT_CHANGED_EVENT.Remove(OnTextChanged);
        StopAllCoroutines();
        RestoreAll();
    }

    void OnTextChanged(UnityEngine.Object changedText)
    {
        // Only this text's events count, and any raised while _isUpdating is set are ignored, so
        // the component's own mesh rebuilds do not re-snapshot.
        if (changedText == _text && !_isUpdating)
            InitializeMeshData();
    }

    // ── 초기화 ────────────────────────────────────────────────

    void InitializeMeshData()
    {
        _isUpdating = true;
        // Regenerating first means snapshots come from clean geometry rather than a glitched
        // frame.
        _text.ForceMeshUpdate(false, false);
        _isUpdating = false;

        _textInfo = _text.textInfo;
        int count = _textInfo.characterCount;

        _isGlitched = new bool[count];
        _originalUVs = new Vector4[count][];
        _originalVertices = new Vector3[count][];
        _originalColors = new Color32[count][];

        for (int i = 0; i < count; i++)
        {
            TMP_CharacterInfo ch = _textInfo.characterInfo[i];
            if (!ch.isVisible) continue;

            int mat = ch.materialReferenceIndex;
            int vert = ch.vertexIndex;

            Vector4[] uvs = _textInfo.meshInfo[mat].uvs0;
            _originalUVs[i] = new Vector4[4];
            // Each character is a quad of four consecutive entries starting at vertexIndex in its
            // material's mesh arrays.
            for (int j = 0; j < 4; j++) _originalUVs[i][j] = uvs[vert + j];

            Vector3[] verts = _textInfo.meshInfo[mat].vertices;
            _originalVertices[i] = new Vector3[4];
            for (int j = 0; j < 4; j++) _originalVertices[i][j] = verts[vert + j];

            Color32[] colors = _textInfo.meshInfo[mat].colors32;
            _originalColors[i] = new Color32[4];
            for (int j = 0; j < 4; j++) _originalColors[i][j] = colors[vert + j];
        }

        _initialized = true;
    }

    // ── 글리치 루틴 ───────────────────────────────────────────

    IEnumerator GlitchRoutine()
    {
        // Waiting until the frame ends lets the text build its mesh before the first snapshot.
        yield return new WaitForEndOfFrame();
        InitializeMeshData();

        while (true)
        {
            yield return new WaitForSeconds(glitchInterval);
            if (_initialized) ApplyGlitch();
        }
    }

    void ApplyGlitch()
    {
        _textInfo = _text.textInfo;
        int count = _textInfo.characterCount;
        if (count == 0) return;

        // 이전 글리치 복원
        for (int i = 0; i < count; i++)
        {
            if (_isGlitched[i])
            {
                RestoreChar(i);
                _isGlitched[i] = false;
            }
        }

        // 새 글리치 적용
        int glitchedCount = 0;
        for (int i = 0; i < count && glitchedCount < maxGlitchedChars; i++)
        {
            if (!_textInfo.characterInfo[i].isVisible) continue;
            // Random.value lies in 0–1: with glitchChance 0.25, a roll of 0.6 skips the character
            // and a roll of 0.1 glitches it. The scan stops at maxGlitchedChars, so earlier
            // characters are favoured.
            if (Random.value > glitchChance) continue;

            GlitchChar(i);
            _isGlitched[i] = true;
            glitchedCount++;
        }

        CommitMesh();
    }

    // ── 글자별 글리치 ─────────────────────────────────────────

    void GlitchChar(int idx)
    {
        TMP_CharacterInfo ch = _textInfo.characterInfo[idx];
        if (!ch.isVisible || _originalUVs[idx] == null) return;

        int mat = ch.materialReferenceIndex;
        int vert = ch.vertexIndex;

        if (enableUVFlip) ApplyUVGlitch(mat, vert, _originalUVs[idx]);
        if (enableVertexJitter) ApplyVertexJitter(mat, vert, _originalVertices[idx]);
        if (enableColorShift) ApplyColorShift(mat, vert, _originalColors[idx]);
    }

    void ApplyUVGlitch(int mat, int vert, Vector4[] orig)
    {
        Vector4[] uvs = _textInfo.meshInfo[mat].uvs0;

        Vector4 uv0 = orig[0]; // left-bottom
        Vector4 uv1 = orig[1]; // left-top
        Vector4 uv2 = orig[2]; // right-top
        Vector4 uv3 = orig[3]; // right-bottom

        // The integer overload excludes its upper bound, so cases 0–4 are equally likely.
        int mode = Random.Range(0, 5);
        switch (mode)
        {
            case 0: // 수평 플립
                // Each corner takes the x of its horizontal opposite and keeps its own y, z and w.
                uvs[vert] = new Vector4(uv3.x, uv0.y, uv0.z, uv0.w);
                uvs[vert + 1] = new Vector4(uv2.x, uv1.y, uv1.z, uv1.w);
                uvs[vert + 2] = new Vector4(uv1.x, uv2.y, uv2.z, uv2.w);
                uvs[vert + 3] = new Vector4(uv0.x, uv3.y, uv3.z, uv3.w);
                break;

            case 1: // 수직 플립
                uvs[vert] = new Vector4(uv0.x, uv1.y, uv0.z, uv0.w);
                uvs[vert + 1] = new Vector4(uv1.x, uv0.y, uv1.z, uv1.w);
                uvs[vert + 2] = new Vector4(uv2.x, uv3.y, uv2.z, uv2.w);
                uvs[vert + 3] = new Vector4(uv3.x, uv2.y, uv3.z, uv3.w);
                break;

            case 2: // 180° 회전
                uvs[vert] = uv2;
                uvs[vert + 1] = uv3;
                uvs[vert + 2] = uv0;
                uvs[vert + 3] = uv1;
                break;

            case 3: // UV 시프트 (찌그러짐)
                // The whole quad slides by up to 0.15 on each axis and samples a shifted area of
                // the texture.
                float shiftX = Random.Range(-0.15f, 0.15f);
                float shiftY = Random.Range(-0.15f, 0.15f);
                for (int j = 0; j < 4; j++)
                    uvs[vert + j] = new Vector4(orig[j].x + shiftX, orig[j].y + shiftY, orig[j].z, orig[j].w);
                break;

            case 4: // 스케일 왜곡
                // The centre is the midpoint of the bottom-left and top-right UVs. With cx 0.5, a
                // corner at x 0.4 and sx 1.5 moves to 0.5 + (−0.1 × 1.5) = 0.35.
                float cx = (uv0.x + uv2.x) * 0.5f;
                float cy = (uv0.y + uv2.y) * 0.5f;
                float sx = Random.Range(0.5f, 1.8f);
                float sy = Random.Range(0.5f, 1.8f);
                for (int j = 0; j < 4; j++)
                    uvs[vert + j] = new Vector4(cx + (orig[j].x - cx) * sx, cy + (orig[j].y - cy) * sy, orig[j].z, orig[j].w);
                break;
        }
    }

    void ApplyVertexJitter(int mat, int vert, Vector3[] orig)
    {
        Vector3[] verts = _textInfo.meshInfo[mat].vertices;
        // All four corners share one offset, so the glyph moves without changing shape; starting
        // from orig keeps offsets from piling up across ticks.
        Vector3 off = new Vector3(
            Random.Range(-jitterAmount, jitterAmount),
            Random.Range(-jitterAmount * 0.5f, jitterAmount * 0.5f),
            0f);
        for (int i = 0; i < 4; i++) verts[vert + i] = orig[i] + off;
    }

    void ApplyColorShift(int mat, int vert, Color32[] orig)
    {
        Color32[] colors = _textInfo.meshInfo[mat].colors32;
        for (int i = 0; i < 4; i++)
        {
            Color c = orig[i];
            colors[vert + i] = new Color(
                Mathf.Clamp01(c.r + Random.Range(-colorShiftAmount, colorShiftAmount)),
                Mathf.Clamp01(c.g + Random.Range(-colorShiftAmount, colorShiftAmount)),
                Mathf.Clamp01(c.b + Random.Range(-colorShiftAmount, colorShiftAmount)),
                c.a);
        }
    }

    // ── 복원 ──────────────────────────────────────────────────

    void RestoreChar(int idx)
    {
        TMP_CharacterInfo ch = _textInfo.characterInfo[idx];
        if (!ch.isVisible) return;
        int mat = ch.materialReferenceIndex;
        int vert = ch.vertexIndex;

        if (_originalUVs[idx] != null)
        {
            Vector4[] uvs = _textInfo.meshInfo[mat].uvs0;
            for (int i = 0; i < 4; i++) uvs[vert + i] = _originalUVs[idx][i];
        }
        if (_originalVertices[idx] != null)
        {
            Vector3[] verts = _textInfo.meshInfo[mat].vertices;
            for (int i = 0; i < 4; i++) verts[vert + i] = _originalVertices[idx][i];
        }
        if (_originalColors[idx] != null)
        {
            Color32[] colors = _textInfo.meshInfo[mat].colors32;
            for (int i = 0; i < 4; i++) colors[vert + i] = _originalColors[idx][i];
        }
    }

    void RestoreAll()
    {
        // Before the first snapshot there is nothing to restore, so the mesh is left alone.
        if (!_initialized || _textInfo == null) return;
        int count = _textInfo.characterCount;
        for (int i = 0; i < count; i++) RestoreChar(i);
        CommitMesh();
    }

    void CommitMesh()
    {
        _isUpdating = true;
        for (int i = 0; i < _textInfo.meshInfo.Length; i++)
        {
            var mi = _textInfo.meshInfo[i];
            // Copies the edited vertex, UV channel 0 and colour arrays into each sub-mesh, then
            // passes it to UpdateGeometry.
            mi.mesh.vertices = mi.vertices;
            mi.mesh.SetUVs(0, mi.uvs0);
            mi.mesh.colors32 = mi.colors32;
            _text.UpdateGeometry(mi.mesh, i);
        }
        _isUpdating = false;
    }

    // ── 강도·일시정지 헬퍼 ─────────────────────────────────────

    /// <summary>normalized 0~1: 0=글리치 없음, 1=최대 글리치</summary>
    public void SetIntensity(float normalized)
    {
        // Mathf.Lerp clamps normalized to 0–1. At 0.5 this gives chance 0.3, an interval of 0.075
        // s and RoundToInt(3.5) = 4 characters.
        glitchChance      = Mathf.Lerp(0f, 0.6f, normalized);
        glitchInterval    = Mathf.Lerp(0.12f, 0.03f, normalized);
        maxGlitchedChars  = Mathf.RoundToInt(Mathf.Lerp(1, 6, normalized));
    }

    public void SetPaused(bool paused)
    {
        // Pausing puts back the clean mesh; resuming starts a routine that takes fresh snapshots
        // at the end of the frame.
        if (paused) { StopAllCoroutines(); RestoreAll(); }
        else StartCoroutine(GlitchRoutine());
    }
}
