/*
 * Tiles one sprite across the camera view as a background layer that moves with a parallax ratio.
 * A camera comes from SetBackground, or from OnEnable in the editor. LateUpdate then calls Refresh
 * every frame, which works out which grid cells the view covers, creates or reuses a child
 * SpriteRenderer per cell through GetSprite, and destroys the renderers of cells that have left
 * the range. Renderers live in backgroundSprites keyed by cell index and are all destroyed on
 * Clear and OnDisable.
 */
using System.Collections.Generic;
using UnityEngine;

public class ParallaxScrollLayer : MonoBehaviour
{
    public bool repeatX = true;
    public bool repeatY = true;
    public Vector3 absoluteOffset = Vector2.zero;
    [Range(0, 1)]
    public float ratio = 1;

    Dictionary<Vector2Int, SpriteRenderer> backgroundSprites = new Dictionary<Vector2Int, SpriteRenderer>();
    const int repeatPadding = 2;

    public int sortingOrder;
    public Sprite sprite;
    public Material rendererMaterial;

    private Vector2 floorOffset = Vector2.zero;
    private Camera cam;
    void OnEnable()
    {
        // Only in edit mode does this pick up the main camera. In play mode cam stays unset, and
        // LateUpdate does nothing, until SetBackground provides one.
        if (!Application.isPlaying)
            cam = Camera.main;
    }
    void OnDisable()
    {
        Clear();
    }
    void LateUpdate()
    {
        if (cam == null)
        {
            return;
        }
        Refresh();
    }

    public void SetBackground(Camera camera, Sprite sprite, Vector2 offset, float ratio, bool repeatX, bool repeatY, Vector2 floorOffset = default)
    {
        // Existing renderers are dropped first because GetSprite assigns the sprite only when it
        // creates a renderer, so old ones would keep showing the previous sprite.
        Clear();
        absoluteOffset = offset;
        cam = camera;
        this.sprite = sprite;
        this.ratio = ratio;
        this.repeatX = repeatX;
        this.repeatY = repeatY;
        this.floorOffset = floorOffset;
        Refresh();
    }

    public void Clear()
    {
        foreach (var spriteRenderer in backgroundSprites.Values)
        {
            // DestroyImmediate is used outside play mode because Destroy cannot be used in edit
            // mode.
            if (!Application.isPlaying)
            {
                DestroyImmediate(spriteRenderer.gameObject);
            }
            else
            {
                Destroy(spriteRenderer.gameObject);
            }
        }
        backgroundSprites.Clear();
    }
    private SpriteRenderer GetSprite(Vector2Int idx)
    {
        if (!backgroundSprites.ContainsKey(idx))
        {
            backgroundSprites.Add(idx, null);
        }
        // A key can hold null or a destroyed renderer, which Unity's equality treats as null, so
        // the renderer is rebuilt in either case.
        if (backgroundSprites[idx] == null)
        {
            var go = new GameObject("Sprite");
            // DontSave keeps these generated children from being written into the scene when it is
            // saved in the editor.
            go.hideFlags = HideFlags.DontSave;
            go.transform.SetParent(transform);
            go.transform.localPosition = Vector3.zero;
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = sprite;
            sr.sortingLayerName = "Background";
            sr.sortingOrder = this.sortingOrder;
            if (rendererMaterial)
            {
                sr.sharedMaterial = rendererMaterial;
            }
            backgroundSprites[idx] = sr;
        }
        return backgroundSprites[idx];
    }
    private void Refresh()
    {
        if (cam == null || sprite == null)
        {
            return;
        }

        var size = sprite.bounds;
        var spriteSize = size.size;
        // A sprite with zero width or height would cause a division by zero in the index math
        // below.
        if (spriteSize.x <= 0 || spriteSize.y <= 0) return;

        Bounds cameraBounds = GetCameraLocalBounds();

        Vector3 offset = absoluteOffset;
        // Ignoring rotation and scale, a tile's world position works out to the transform position
        // plus absoluteOffset plus (floorOffset minus transform position) times ratio. With ratio
        // 1 the tiles stay at floorOffset plus absoluteOffset wherever this transform is; with
        // ratio 0 they move fully with the transform.
        offset.x += (floorOffset.x - transform.position.x) * ratio;
        offset.y += (floorOffset.y - transform.position.y) * ratio;

        // Example: sprite bounds -5..5 (width 10), camera local x -12..12 and offset 0 give left
        // floor((-12-0-5)/10)-2 = -4 and right ceil((12-0+5)/10)+2 = 4, so nine columns. The
        // sprite extents and repeatPadding keep extra cells beyond the visible edge. Without
        // repeat, the range collapses to cell 0 alone.
        int leftIndex = repeatX ? Mathf.FloorToInt((cameraBounds.min.x - offset.x - size.max.x) / spriteSize.x) - repeatPadding : 0;
        int rightIndex = repeatX ? Mathf.CeilToInt((cameraBounds.max.x - offset.x - size.min.x) / spriteSize.x) + repeatPadding : 0;

        int bottomIndex = repeatY ? Mathf.FloorToInt((cameraBounds.min.y - offset.y - size.max.y) / spriteSize.y) - repeatPadding : 0;
        int topIndex = repeatY ? Mathf.CeilToInt((cameraBounds.max.y - offset.y - size.min.y) / spriteSize.y) + repeatPadding : 0;

        var usedIndices = new HashSet<Vector2Int>();
        for (int x = leftIndex; x <= rightIndex; x++)
        {
            for (int y = bottomIndex; y <= topIndex; y++)
            {
                var idx = new Vector2Int(x, y);
                usedIndices.Add(idx);
                var sr = GetSprite(idx);
                if (sr.sprite)
                {
                    // Cell (x, y) sits x sprite widths and y sprite heights from the offset; for
                    // example, cell (-4, 0) with width 10 and offset 0 lands at local x -40.
                    var targetPos = new Vector3(spriteSize.x * x, spriteSize.y * y);
                    targetPos += offset;
                    targetPos.z = this.absoluteOffset.z;
                    sr.transform.localPosition = targetPos;
                }
            }
        }
        // Cells outside this frame's range lose their renderers, so the number of children follows
        // the visible range.
        RemoveUnusedSprites(usedIndices);
    }

    private Bounds GetCameraLocalBounds()
    {
        // The viewport corners are projected at the depth gap between this layer and the camera,
        // so a perspective camera yields the extent of the view on the layer's plane.
        float distance = Mathf.Abs(transform.position.z - cam.transform.position.z);

        Vector3 min = new Vector3(float.MaxValue, float.MaxValue, 0f);
        Vector3 max = new Vector3(float.MinValue, float.MinValue, 0f);

        EncapsulateCameraPoint(new Vector3(0f, 0f, distance), ref min, ref max);
        EncapsulateCameraPoint(new Vector3(0f, 1f, distance), ref min, ref max);
        EncapsulateCameraPoint(new Vector3(1f, 0f, distance), ref min, ref max);
        EncapsulateCameraPoint(new Vector3(1f, 1f, distance), ref min, ref max);

        var bounds = new Bounds();
        bounds.SetMinMax(min, max);

        return bounds;
    }

    private void EncapsulateCameraPoint(Vector3 viewportPoint, ref Vector3 min, ref Vector3 max)
    {
        // Corners are converted into this transform's local space, the same space the tiles are
        // positioned in.
        Vector3 localPoint = this.transform.InverseTransformPoint(cam.ViewportToWorldPoint(viewportPoint));
        min = Vector3.Min(min, localPoint);
        max = Vector3.Max(max, localPoint);
    }

    private void RemoveUnusedSprites(HashSet<Vector2Int> usedIndices)
    {
        var removeIndexList = new List<Vector2Int>();
        // Keys are collected first because removing from a Dictionary while enumerating it throws.
        foreach (var idx in backgroundSprites.Keys)
        {
            if (!usedIndices.Contains(idx))
            {
                removeIndexList.Add(idx);
            }
        }
        foreach (var idx in removeIndexList)
        {
            var spriteRenderer = backgroundSprites[idx];
            if (spriteRenderer)
            {
                if (!Application.isPlaying)
                {
                    DestroyImmediate(spriteRenderer.gameObject);
                }
                else
                {
                    Destroy(spriteRenderer.gameObject);
                }
            }
            backgroundSprites.Remove(idx);
        }
    }
}
