/*
 * Fades the canvas group out while the world map panel is open and back in otherwise, at four
 * alpha units per second, so a full fade takes a quarter second.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UI_MultiplayerCursorPool : UIBase
{
    public CanvasGroup canvasGroup;

    private void Update()
    {
        if (UIManager.Instance == null)
            return;

        UI_NewWorldMapPanel worldMap = UIManager.Instance.GetElement<UI_NewWorldMapPanel>();
        if (worldMap != null && worldMap.IsOpened)
        {
            if (canvasGroup.alpha > 0.0f)
            {
                canvasGroup.alpha -= Time.deltaTime * 4.0f;
            }
        }
        else
        {
            if (canvasGroup.alpha < 1.0f)
            {
                canvasGroup.alpha += Time.deltaTime * 4.0f;
            }
        }
    }
}
