using UnityEngine;

/// <summary>
/// HUD marker that a level up is waiting (the player has stat points to spend). It fades in while
/// there are points and it is not hidden; the world map hides it while open.
/// </summary>
public class UI_LevelUpIndicator : UIBase, IUIPlayerSettable
{
    public CanvasGroup canvasGroup;
    public float fadeInSpeed = 2.5f;
    public float fadeOutSpeed = 5f;

    LevelController levelController;
    bool hide;
    float visibleAlpha;

    public bool IsShowing => levelController && !hide && levelController.AvailableStatPoint > 0;

    public void Connect(GameObject playerObject)
    {
        levelController = playerObject.GetComponent<LevelController>();
    }

    public void Disconnect()
    {
        levelController = null;
        hide = false;
    }

    public void Hide(bool value)
    {
        hide = value;
    }

    private void Update()
    {
        if (IsShowing)
        {
            visibleAlpha = Mathf.Min(1f, visibleAlpha + Time.deltaTime * fadeInSpeed);
        }
        else
        {
            visibleAlpha = Mathf.Max(0f, visibleAlpha - Time.deltaTime * fadeOutSpeed);
        }

        if (canvasGroup)
        {
            canvasGroup.alpha = visibleAlpha;
        }
    }
}
