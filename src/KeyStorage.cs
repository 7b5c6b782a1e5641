using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A key storage for storing unique keys.
/// </summary>
public class KeyStorage : MonoBehaviour
{
    public event Action<Key> OnAddKey;
    public event Action<Key> OnUseKey;
    [Serializable]
    public class Key
    {
        public string id = "";
        public Sprite keySprite;
        public LocalizedString keyName = new LocalizedString();

        public Key()
        {
            id = "";
            keySprite = null;
            keyName = new LocalizedString();
        }
        public Key(string id, Sprite keySprite, LocalizedString keyName)
        {
            this.id = id;
            this.keySprite = keySprite;
            this.keyName = keyName;
        }
    }

    /// <summary>
    /// Unique keys.
    /// </summary>
    public Dictionary<string, Key> keys = new Dictionary<string, Key>();
    /// <summary>
    /// Holds the same keys as keys, in the order they were added. Both collections must always be
    /// changed together.
    /// </summary>
    public List<Key> sortedKeys = new List<Key>();

    /// <summary>
    /// Add a key if it is unique.
    /// </summary>
    /// <param name="key">Key ID.</param>
    /// <returns>Returns false if the key is not unique.</returns>
    public bool AddKey(string key, string keySprite, LocalizedString keyName)
    {
        // A duplicate ID leaves the stored key, its sprite and its name untouched.
        if (keys.ContainsKey(key))
        {
            return false;  // Key is not unique
        }
        // keySprite is a lookup name for KeyDatabase, not a key ID.
        var sprite = KeyDatabase.GetKeyPair(keySprite);
        var keyStruct = new Key(key, sprite.value, keyName);
        keys.Add(key, keyStruct);
        sortedKeys.Add(keyStruct);
        // Listeners run after both collections already hold the key.
        OnAddKey?.Invoke(keyStruct);
        return true;  // Key added
    }

    /// <summary>
    /// Use a key.
    /// </summary>
    /// <param name="key">Key ID.</param>
    /// <returns>The used key, or null if it is not stored.</returns>
    public Key UseKey(string key)
    {
        if(!keys.ContainsKey(key)) return null;
        var keyStruct = keys[key];
        keys.Remove(key);  // Use and remove the key
        sortedKeys.Remove(keyStruct);
        // Listeners run after the key is gone from both collections.
        OnUseKey?.Invoke(keyStruct);
        return keyStruct;
    }

    /// <summary>
    /// Check if a key exists.
    /// </summary>
    /// <param name="key">Key ID.</param>
    /// <returns>true or false</returns>
    public bool HasKey(string key)
    {
        return keys.ContainsKey(key);
    }
}
