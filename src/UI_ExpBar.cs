/*
 * Fills the experience bar from the connected player's LevelController ratio, polled every frame
 * while connected.
 */
using UnityEngine;
using UnityEngine.UI;

public class UI_ExpBar : UIBase, IUIPlayerSettable
{
    public Image currentExpImage;
    public Image grossExpImage;
    
    private LevelController levelController;
    
    protected override void Awake()
    {
        base.Awake();
        // The gross bar is zeroed at startup and is not updated anywhere in this class.
        grossExpImage.fillAmount = 0f;
    }
    
    private void Update()
    {
        if (levelController)
        {
            currentExpImage.fillAmount = levelController.Ratio;
        }
    }
    
    public void Connect(GameObject playerObject)
    {
        levelController = playerObject.GetComponent<LevelController>();
    }
    public void Disconnect()
    {
        levelController = null;
    }
}
