/*
 * On each client start, picks this prop's sprite by the dungeon's rebuild level stored under
 * environmentKey.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public class PropInRebuilding : NetworkBehaviour
{
    [Header("Rebuilding Settings")]
    public string environmentKey = "TownRebuildLevel";
    public Sprite[] rebuildSprites;
    [Header("Components")]
    public SpriteRenderer targetSpriteRenderer;

    public override void OnStartClient()
    {
        base.OnStartClient();
        if (!DungeonManager.Instance || targetSpriteRenderer == null || rebuildSprites == null || rebuildSprites.Length == 0)
            return;

        // E.g. level 5 with three sprites uses index 2, and a missing key uses 0.
        int level = Mathf.Clamp(DungeonManager.Instance.dungeonEnvironment.GetValueOrDefault(environmentKey,0), 0, rebuildSprites.Length - 1);
        if (rebuildSprites[level] != null)
            targetSpriteRenderer.sprite = rebuildSprites[level];
    }
}
