/*
 * Shows one icon for each key the connected player holds, adding an icon when the player's
 * KeyStorage reports a new key and removing it when that key is used. Connect must run before any
 * key event arrives, and Disconnect destroys every icon, clears the map and detaches from the
 * storage.
 */
using System.Collections.Generic;
using UnityEngine;

public class UI_EffectIconsZone : UIBase, IUIPlayerSettable
{
    public RectTransform contentsZone;
    
    [Header("Key Icons")]
    public UI_EffectIcon_Key keyIconPrefab;
    
    private KeyStorage keyStorage;
    /// <summary>
    /// Maps each key to its on-screen icon so a used key can find and destroy exactly its own icon.
    /// </summary>
    private Dictionary<KeyStorage.Key, UI_EffectIcon_Key> keyIcons = new Dictionary<KeyStorage.Key, UI_EffectIcon_Key>();
    
    public void Connect(GameObject playerObject)
    {
        // Assumes the player object carries a KeyStorage.
        keyStorage = playerObject.GetComponent<KeyStorage>();
        keyStorage.OnAddKey += HandleAddKey;
        keyStorage.OnUseKey += HandleUseKey;
    }
    public void Disconnect()
    {
        foreach (KeyValuePair<KeyStorage.Key, UI_EffectIcon_Key> eachKeyIcon in keyIcons)
        {
            Destroy(eachKeyIcon.Value.gameObject);
        }
        keyIcons.Clear();
        
        keyStorage.OnAddKey -= HandleAddKey;
        keyStorage.OnUseKey -= HandleUseKey;
        keyStorage = null;
    }
    
    private void HandleAddKey(KeyStorage.Key key)
    {
        UI_EffectIcon_Key keyIcon = Instantiate(keyIconPrefab, contentsZone);
        keyIcon.Initialize(key);
        // Dictionary.Add throws on a duplicate key, so the same key must not be reported as added
        // twice while connected.
        keyIcons.Add(key, keyIcon);
    }
    private void HandleUseKey(KeyStorage.Key key)
    {
        // Keys that were never added through HandleAddKey have no icon to remove.
        if (keyIcons.TryGetValue(key, out UI_EffectIcon_Key icon))
        {
            Destroy(icon.gameObject);
            keyIcons.Remove(key);
        }
    }
}
