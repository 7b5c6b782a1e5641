/*
 * Keeps one live GameObject per singletonGUID in a static map. The first object to wake with a key
 * registers itself, and later duplicates deactivate and destroy themselves. Find and ContainsKey
 * look entries up by key.
 */
using System.Collections.Generic;
using UnityEngine;

public class SingletonObject : MonoBehaviour
{
    public string singletonGUID = "New Singleton Object";
    public bool dontDestroyOnLoad = false;
    private bool initizlied = false;
    
    private static Dictionary<string, GameObject> instances = new Dictionary<string, GameObject>();

    private void Awake()
    {
        if(instances.ContainsKey(singletonGUID))
        {
            gameObject.SetActive(false);
            Destroy(gameObject);
            return;
        }

        if (dontDestroyOnLoad)
        {
            DontDestroyOnLoad(gameObject);
        }

        instances.Add(singletonGUID, gameObject);
        
        initizlied = true;
    }

    private void OnDestroy()
    {
        // Duplicates never registered, so destroying them must not remove the original's entry.
        if (!initizlied)
            return;
        
        Debug.Log($"Destroyed {singletonGUID}");
        instances.Remove(singletonGUID);
    }

    /// <summary>
    /// Returns null when the key is absent.
    /// </summary>
    public static GameObject Find(string key)
    {
        if (instances.ContainsKey(key))
        {
            return instances[key];
        }

        return null;
    }

    public static bool ContainsKey(string key)
    {
        return instances.ContainsKey(key);
    }
}
