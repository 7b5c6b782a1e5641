/*
 * Initializes the localization manager when this object wakes and destroys it with the object.
 */
using UnityEngine;

public class InitializeLocalization : MonoBehaviour
{
    void Awake()
    {
        LocalizationManager.Instance.Initialize();
    }


    void OnDestroy()
    {
        LocalizationManager.Instance.Destroy();
    }
}
