using UnityEngine;

/// <summary>
/// Finishes SaveManager's save cycle on the main thread: each frame it looks for a finished
/// background write (IsSaving == SaveComplete) and calls HandleSaveComplete, which runs the OnSaveEnd
/// callbacks and starts a queued save. SaveManager.Save starts it with the first save; it then lives
/// across scene loads.
/// </summary>
public class SaveManagerRunner : MonoBehaviour
{
    private static SaveManagerRunner instance;

    public static void EnsureRunning()
    {
        if (instance)
        {
            return;
        }
        var go = new GameObject("SaveManagerRunner");
        DontDestroyOnLoad(go);
        instance = go.AddComponent<SaveManagerRunner>();
    }

    private void Update()
    {
        if (SaveManager.IsSaving == SaveManager.ESaveState.SaveComplete)
        {
            SaveManager.HandleSaveComplete();
        }
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }
}
