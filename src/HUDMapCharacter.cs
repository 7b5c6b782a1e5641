using UnityEngine;

public class HUDMapCharacter : MonoBehaviour
{
    public UI_HUDMapCharacter uiPrefab;
    void Start()
    {
        if (UIManager.Instance)
        {
            UIManager.Instance.GetElement<UI_HUDMapViewer>().AddCharacter(transform, uiPrefab);
        }
    }


    /// <summary>
    /// Any exception while unregistering is discarded, so destroying this object during teardown
    /// never throws.
    /// </summary>
    void OnDestroy()
    {
        try
        {
            if (UIManager.Instance)
            {
                UIManager.Instance.GetElement<UI_HUDMapViewer>().RemoveCharacter(transform);
            }
        }
        catch
        {
            
        }
    }
}
