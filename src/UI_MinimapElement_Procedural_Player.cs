/*
 * Moves a player marker to the minimap cell that the tracked transform occupies and shifts miniMap
 * by the opposite offset. Nothing happens until Initialize supplies the transform.
 */
using UnityEngine;

public class UI_MinimapElement_Procedural_Player : UIBase
{
    RectTransform miniMap;
    Transform playerObject;
    float gridSize;

    private void LateUpdate()
    {
        if (playerObject)
        {
            // A position of (30, -5) floors to cell (1, -1), since x is divided by 26 and y by 18.
            Vector2 gridIndex = new Vector2()
            {
                x = Mathf.FloorToInt(playerObject.position.x / 26),
                y = Mathf.FloorToInt(playerObject.position.y / 18),
            };

            rectTransform.anchoredPosition = gridIndex * gridSize;
            miniMap.anchoredPosition = -rectTransform.anchoredPosition;
        }
    }

    public void Initialize(float gridSize, Transform playerObject, RectTransform miniMap)
    {
        this.playerObject = playerObject;
        this.gridSize = gridSize;
        this.miniMap = miniMap;
    }
}
