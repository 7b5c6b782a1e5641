/*
 * Holds authoring settings for one chunk. Its gizmo draws a red box at the teleportable position
 * offset.
 */
using UnityEngine;

public class GrasslandFloorEditor_Chunk : MonoBehaviour
{
    public bool spawnMonster;
    public Faction mainFaction;
    public float monsterCountAmplitude = 1f;
    public string roomIconPath = "";
    public bool wayUp;
    public bool wayDown;
    public bool wayLeft;
    public bool wayRight;
    public Vector2 teleportablePositionOffset = Vector2.one * 10;

    private void OnDrawGizmos()
    {
        Gizmos.color = Color.red;
        // The offset is measured from the chunk's own position.
        Gizmos.DrawCube(transform.position + (Vector3)teleportablePositionOffset, new Vector2(1, 0.5f));
    }
}
