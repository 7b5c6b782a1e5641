/*
 * Shows a spawn entry's icon on a sprite that bobs vertically around a fixed offset each frame.
 */
using UnityEngine;

public class EnemySpawnPreviewSilhouettte : MonoBehaviour
{
    public SpriteRenderer bodySprite;
    public Vector3 offset = Vector2.up;
    Timer floatingAnimationTimer = new Timer(360);
    private void Update()
    {
        this.floatingAnimationTimer.Update(Time.deltaTime);
        Vector3 newOffset = offset;
        // The sine term keeps the sprite within 0.2 units above or below offset.y.
        newOffset.y += Mathf.Sin(floatingAnimationTimer.Ratio * 360) * 0.2f;

        this.bodySprite.transform.localPosition = newOffset;
    }

    public void SetData(MonsterSpawnData metadata)
    {
        AvatarSpawnEntity entity = metadata.spawnEntity;
        this.bodySprite.sprite = entity.icon;
    }
}
