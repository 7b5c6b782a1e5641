using UnityEngine;

/// <summary>
/// Finds the one live object of type T and keeps it until it is destroyed.
/// </summary>
public static class StaticSingletonInstance<T> where T : Object
{
    private static T instance;

    public static T Instance
    {
        get
        {
            if (!instance)
            {
                instance = Object.FindObjectOfType<T>();
            }
            return instance;
        }
    }
}
