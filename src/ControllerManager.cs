using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Holds the controller icon sets and finds the one of an input device layout.
/// </summary>
public class ControllerManager : MonoBehaviour
{
    public static ControllerManager Instance { get; private set; }

    public List<ControllerIconSet> controllers = new List<ControllerIconSet>();
    [Tooltip("맞는 세트가 없을 때 쓰는 공용 아이콘셋")]
    public ControllerIconSet commonController;

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    /// <summary>
    /// The icon set named after the layout (case does not matter), or null.
    /// </summary>
    public ControllerIconSet GetController(string layout)
    {
        if (string.IsNullOrEmpty(layout))
        {
            return null;
        }

        foreach (ControllerIconSet set in controllers)
        {
            if (set && string.Equals(set.controllerName, layout, System.StringComparison.OrdinalIgnoreCase))
            {
                return set;
            }
        }
        return null;
    }

    public ControllerIconSet GetCommonController()
    {
        return commonController;
    }
}
