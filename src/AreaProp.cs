using UnityEngine;

/// <summary>
/// A local (not networked) prop shown as a minimap icon on this client; MapElementUse greys the
/// icon out once the prop has been used.
/// </summary>
public class AreaProp : MonoBehaviour
{
    [Header("Minimap Element")]
    [SerializeField]
    public string minimapElementName = "";

    #region UNITY
    protected virtual void Start()
    {
        // An empty minimapElementName means no icon is added.
        if (UIManager.Instance && !string.IsNullOrEmpty(minimapElementName))
        {
            UIManager.Instance.GetElement<UI_MapPanel>().AddIcon(transform, minimapElementName);
        }
    }

    protected virtual void OnDestroy()
    {
        // Skips UI work while the network manager is shutting down.
        if (BratavexNetworkManager.IsShuttingDownNow)
        {
            return;
        }
        if (UIManager.Instance && !string.IsNullOrEmpty(minimapElementName))
        {
            UIManager.Instance.GetElement<UI_MapPanel>().RemoveIcon(transform);
        }
    }
    #endregion UNITY

    /// <summary>
    /// Marks (or unmarks) this prop's minimap icon as used.
    /// </summary>
    public void MapElementUse(bool value = true)
    {
        if (UIManager.Instance && !string.IsNullOrEmpty(minimapElementName))
        {
            UIManager.Instance.GetElement<UI_MapPanel>().UseIcon(transform, value);
        }
    }
}
