/*
 * Each frame, passes the game camera's x and y position to this sprite's _OffsetX and _OffsetY
 * shader properties through a property block, so the shared material itself is not changed.
 * Nothing happens while no GameCamera instance exists.
 */
using UnityEngine;

public class ScreenUVFollow : MonoBehaviour
{
    static readonly int OffsetXId = Shader.PropertyToID("_OffsetX");
    static readonly int OffsetYId = Shader.PropertyToID("_OffsetY");

    private SpriteRenderer spriteRenderer;
    private MaterialPropertyBlock mpb;

    private void Start()
    {
        spriteRenderer = GetComponent<SpriteRenderer>();
        mpb = new MaterialPropertyBlock();
    }

    public void Update()
    {
        if (!GameCamera.Instance)
        {
            return;
        }

        spriteRenderer.GetPropertyBlock(mpb);
        mpb.SetFloat(OffsetXId, GameCamera.Instance.transform.position.x);
        mpb.SetFloat(OffsetYId, GameCamera.Instance.transform.position.y);
        spriteRenderer.SetPropertyBlock(mpb);
    }
}
