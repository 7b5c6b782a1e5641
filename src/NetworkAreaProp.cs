/*
 * A networked object that shows itself as an icon on the map panel and shares a used flag across
 * clients. OnStartClient registers the icon when minimapElementName is set and applies the current
 * flag, the SyncVar hook forwards later changes to the panel, and OnDestroy removes the icon
 * unless the network manager is shutting down.
 */
using UnityEngine;
using UnityEngine.Tilemaps;
using Mirror;
using System.Runtime.InteropServices;

public class NetworkAreaProp : NetworkBehaviour
{
    [SyncVar(hook = "HookMapElementUsed")]
    public bool isMapElementUsed;

    /// <summary>
    /// Setting through this property passes the value to Mirror's setter with dirty bit 1, which
    /// queues it for synchronization and calls HookMapElementUsed.
    /// </summary>
    public bool NetworkisMapElementUsed
    {
        get => isMapElementUsed;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref isMapElementUsed, 1uL, HookMapElementUsed);
    }

    [Header("Minimap Element")]

    [SerializeField]
    public string minimapElementName = "";
    #region UNITY
    protected virtual void Start()
    {
    }
    /// <summary>
    /// Does nothing during network shutdown; otherwise it removes the icon if a UI manager still
    /// exists.
    /// </summary>
    protected virtual void OnDestroy()
    {
        if (BratavexNetworkManager.IsShuttingDownNow)
        {
            return;
        }
        if (UIManager.Instance)
        {
            UIManager.Instance.GetElement<UI_MapPanel>().RemoveIcon(transform);
        }
    }
    #endregion UNITY

    #region LIFECYCLE
    public override void OnStartClient()
    {
        base.OnStartClient();

        if (UIManager.Instance && !string.IsNullOrEmpty(minimapElementName))
        {
            UIManager.Instance.GetElement<UI_MapPanel>().AddIcon(transform, minimapElementName);
            // Applies the value already received at spawn so the icon starts out matching it.
            if (isMapElementUsed)
            {
                UIManager.Instance.GetElement<UI_MapPanel>().UseIcon(transform, true);
            }
        }
    }
    #endregion LIFECYCLE
    public void MapElementUse(bool value)
    {
        if (UIManager.Instance)
        {
            UIManager.Instance.GetElement<UI_MapPanel>().UseIcon(transform, value);
        }
    }
    void HookMapElementUsed(bool oldValue, bool newValue)
    {
        MapElementUse(newValue);
    }
}
