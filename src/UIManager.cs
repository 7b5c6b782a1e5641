using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Root of the UI. Finds the UI roots, registers every panel and HUD element under them by type,
/// keeps the stack of panels that hold input control, owns the UI pools and hands the local
/// player object to the player-settable elements.
/// </summary>
public class UIManager : MonoBehaviour
{
    /// <summary>
    /// The scene's manager. It stays set once the manager is destroyed, as a destroyed object compares equal to
    /// null: a scene is torn down in no set order, and the objects that go after the manager still ask it for
    /// their elements (PlayerInputController.OnDisable), finding none.
    /// </summary>
    public static UIManager Instance { get; private set; }

    /// <summary>
    /// Pool of the UI_ObjectPoolable prefabs (damage numbers, speech bubbles, AOE warnings...).
    /// </summary>
    public static UIObjectPoolingFactory Pool { get; private set; }

    /// <summary>
    /// Pool of the small HUD effects, keyed by prefab.
    /// </summary>
    public static ObjectPoolingFactory<UIHudFx> Pool_FX_HUD { get; private set; }

    [Header("Roots")]
    [Tooltip("비어 있으면 씬의 UIRoot를 모두 찾는다.")]
    public List<UIRoot> roots = new List<UIRoot>();

    [Header("Pools")]
    public List<GameObject> poolablePrefabs = new List<GameObject>();
    [Tooltip("Resources 아래에서 풀 프리팹을 더 읽어올 폴더.")]
    public string poolableResourcePath = "UIPool";
    public List<GameObject> hudFxPrefabs = new List<GameObject>();
    public string hudFxResourcePath = "UIHudFx";

    [Header("Input")]
    [Tooltip("열린 패널을 닫거나, 아무것도 없으면 일시정지 패널을 연다.")]
    public InputActionReference escapeAction;

    // Registered elements: one per type, found under the roots.
    private readonly Dictionary<Type, IUIBase> elementsByType = new Dictionary<Type, IUIBase>();
    private readonly HashSet<IUIBase> elements = new HashSet<IUIBase>();
    private int lastRefreshFrame = -1;
    private readonly HashSet<UIRoot> hookedRoots = new HashSet<UIRoot>();
    // Elements found by type that are plain components (not IUIBase), such as bars inside panels.
    private readonly Dictionary<Type, Component> foundComponents = new Dictionary<Type, Component>();
    // Types looked up in vain, with the frame of the last search (searched at most once a frame).
    private readonly Dictionary<Type, int> missedTypes = new Dictionary<Type, int>();

    // Groups of controls; the last group has input control, the others are disabled under it.
    private readonly List<List<UIBase>> controlStack = new List<List<UIBase>>();

    private GameObject connectedPlayerObject;

    public List<List<UIBase>> AllControlStack => controlStack;

    /// <summary>
    /// The group of panels that has input control, or null while no panel holds control.
    /// </summary>
    public List<UIBase> CurrentControlStack => controlStack.Count > 0 ? controlStack[controlStack.Count - 1] : null;

    /// <summary>
    /// Open controls marked as player UI things (read by the player's synced "busy in UI" flag).
    /// </summary>
    public int doingUIThingValue;

    /// <summary>
    /// Open controls that marked the player as preparing when they were opened.
    /// </summary>
    public int preparingUIThingsValue;

    public bool IsHidden { get; private set; }
    public bool IsPausePanelOpeningAllowed { get; private set; } = true;
    public bool IsGiveUpAllowed { get; private set; } = true;

    protected virtual void Awake()
    {
        Instance = this;

        RefreshRoots();

        Pool = new UIObjectPoolingFactory();
        Pool.Initialize(this, CollectPrefabs(poolablePrefabs, poolableResourcePath));

        UIRoot hudRoot = GetRootFromType(EUIObjectPoolingParent.HUD);
        Pool_FX_HUD = new ObjectPoolingFactory<UIHudFx>();
        Pool_FX_HUD.Initialize(hudRoot ? hudRoot.transform : null, CollectPrefabs(hudFxPrefabs, hudFxResourcePath), "");
    }

    private void Update()
    {
        if (escapeAction && escapeAction.action != null && escapeAction.action.WasPressedThisFrame())
        {
            Escape();
        }
    }

    private static List<GameObject> CollectPrefabs(List<GameObject> serialized, string resourcePath)
    {
        List<GameObject> result = new List<GameObject>();
        foreach (GameObject prefab in serialized)
        {
            if (prefab && !result.Contains(prefab)) result.Add(prefab);
        }

        if (!string.IsNullOrEmpty(resourcePath))
        {
            foreach (GameObject prefab in Resources.LoadAll<GameObject>(resourcePath))
            {
                if (prefab && !result.Contains(prefab)) result.Add(prefab);
            }
        }
        return result;
    }

    #region Roots and elements

    /// <summary>
    /// Finds the roots (the serialized ones, the ones under this object and the ones in the scene)
    /// and registers the elements under them. Roots added later are found on the next lookup miss.
    /// </summary>
    public void RefreshRoots()
    {
        roots.RemoveAll(r => !r);

        foreach (UIRoot root in GetComponentsInChildren<UIRoot>(true))
        {
            if (!roots.Contains(root)) roots.Add(root);
        }
        foreach (UIRoot root in FindObjectsOfType<UIRoot>(true))
        {
            if (!roots.Contains(root)) roots.Add(root);
        }

        foreach (UIRoot root in roots)
        {
            if (hookedRoots.Add(root))
            {
                root.onControlAdded += AddControl;
                root.onControlRemoved += RemoveControl;
            }

            foreach (IUIBase element in root.GetComponentsInChildren<IUIBase>(true))
            {
                Register(element, root);
            }
        }
    }

    /// <summary>
    /// Gives the element its root and makes it findable by its type (and its base types up to the
    /// first engine type), unless it is a pooled kind that can have many instances.
    /// </summary>
    public void Register(IUIBase element, UIRoot root)
    {
        if (element == null || !elements.Add(element)) return;

        element.SetRoot(root);

        if (!element.CanBeSearchedByTypeHash) return;

        for (Type type = element.GetType(); type != null && type != typeof(UIBase) && type != typeof(MonoBehaviour); type = type.BaseType)
        {
            // The first live element of a type keeps it; an element of exactly the type wins over
            // a subclass registered earlier under its base type.
            bool taken = elementsByType.TryGetValue(type, out IUIBase existing) && existing as UnityEngine.Object;
            if (!taken || (type == element.GetType() && existing.GetType() != type))
            {
                elementsByType[type] = element;
            }
        }
    }

    public UIRoot GetRootFromType(EUIObjectPoolingParent type)
    {
        UIRoot found = FindRoot(type);
        if (!found)
        {
            RefreshRoots();
            found = FindRoot(type);
        }
        return found;
    }

    private UIRoot FindRoot(EUIObjectPoolingParent type)
    {
        foreach (UIRoot root in roots)
        {
            if (root && root.type == type) return root;
        }
        return null;
    }

    /// <summary>
    /// The element of type T that the scene holds: a registered one, else one found under the
    /// roots or anywhere in the scene (then registered). Null when none exists.
    /// </summary>
    public T GetElement<T>() where T : class
    {
        if (elementsByType.TryGetValue(typeof(T), out IUIBase element) && element as UnityEngine.Object)
        {
            return element as T;
        }
        if (foundComponents.TryGetValue(typeof(T), out Component component) && component)
        {
            return component as T;
        }

        // Looks again (at most once a frame) for roots and elements made after Awake.
        if (lastRefreshFrame != Time.frameCount)
        {
            lastRefreshFrame = Time.frameCount;
            RefreshRoots();
            if (elementsByType.TryGetValue(typeof(T), out element) && element as UnityEngine.Object)
            {
                return element as T;
            }
        }

        if (missedTypes.TryGetValue(typeof(T), out int missedFrame) && missedFrame == Time.frameCount)
        {
            return null;
        }

        // Not an IUIBase, or outside the roots: look it up in the scene.
        T found = null;
        foreach (UIRoot root in roots)
        {
            found = root.GetComponentInChildren<T>(true);
            if (found != null) break;
        }
        if (found == null)
        {
            found = FindObjectOfType(typeof(T), true) as T;
        }

        if (found is IUIBase foundElement)
        {
            Register(foundElement, (found as Component).GetComponentInParent<UIRoot>());
        }
        else if (found is Component foundComponent)
        {
            foundComponents[typeof(T)] = foundComponent;
        }
        else
        {
            missedTypes[typeof(T)] = Time.frameCount;
        }
        return found;
    }

    #endregion

    #region Control stack

    private void AddControl(UIBase control)
    {
        List<UIBase> group = FindGroup(control);
        if (group != null)
        {
            return;
        }

        List<UIBase> previousTop = CurrentControlStack;

        if (control.CombineTarget)
        {
            // Combined panels share the group of the target (or the top group), so both keep
            // control together and close together from the stack's point of view.
            group = control.CombineAtLastArray ? previousTop : FindGroup(control.CombineTarget);
            if (group == null) group = FindGroup(control.CombineTarget) ?? previousTop;
        }

        if (group == null)
        {
            group = new List<UIBase>();
            controlStack.Add(group);

            if (previousTop != null)
            {
                foreach (UIBase under in previousTop)
                {
                    if (under) under.Disable();
                }
            }
        }

        group.Add(control);

        if (group == CurrentControlStack)
        {
            control.Enable();
        }
        else
        {
            control.Disable();
        }

        OnControlStackChanged();
    }

    private void RemoveControl(UIBase control)
    {
        List<UIBase> group = FindGroup(control);
        if (group == null) return;

        bool wasTop = group == CurrentControlStack;
        group.Remove(control);

        if (group.Count == 0)
        {
            controlStack.Remove(group);

            // The group below takes control back.
            if (wasTop && CurrentControlStack != null)
            {
                foreach (UIBase belowControl in CurrentControlStack)
                {
                    if (belowControl) belowControl.Enable();
                }
            }
        }

        OnControlStackChanged();
    }

    private List<UIBase> FindGroup(UIBase control)
    {
        if (!control) return null;
        foreach (List<UIBase> group in controlStack)
        {
            if (group.Contains(control)) return group;
        }
        return null;
    }

    private void OnControlStackChanged()
    {
        int doing = 0;
        int preparing = 0;
        List<UIBase> all = new List<UIBase>();

        foreach (List<UIBase> group in controlStack)
        {
            group.RemoveAll(c => !c);
            foreach (UIBase control in group)
            {
                all.Add(control);
                if (control.isPlayerUITHing) doing++;
                if (control.PreparingUIThingStateAtOpen) preparing++;
            }
        }
        controlStack.RemoveAll(g => g.Count == 0);

        doingUIThingValue = doing;
        preparingUIThingsValue = preparing;

        foreach (UIBase control in all)
        {
            control.OnAnyUIControlUpdated();
        }
    }

    /// <summary>
    /// Closes every panel that holds control, top group first.
    /// </summary>
    public void CloseAllControl()
    {
        // Closing can open or combine others, so the loop bounds the passes.
        int guard = 64;
        while (controlStack.Count > 0 && guard-- > 0)
        {
            List<UIBase> group = controlStack[controlStack.Count - 1];
            UIBase control = group[group.Count - 1];

            control.Close();

            // A control that did not leave the stack on Close is taken out here.
            if (FindGroup(control) != null)
            {
                RemoveControl(control);
            }
        }
    }

    /// <summary>
    /// The escape key: closes the panels of the top group (opened together), the last first, each
    /// that allows it, or opens the pause panel when no panel holds control.
    /// </summary>
    public void Escape()
    {
        List<UIBase> top = CurrentControlStack;
        if (top != null)
        {
            UIBase[] group = top.ToArray();
            for (int i = group.Length - 1; i >= 0; i--)
            {
                UIBase control = group[i];
                if (top.Contains(control) && control.canCloseControlWithESC && control.IsControlEnabled)
                {
                    control.CloseFromEsc();
                }
            }
            return;
        }

        if (IsPausePanelOpeningAllowed && connectedPlayerObject)
        {
            UI_PausePanel pausePanel = GetElement<UI_PausePanel>();
            if (pausePanel && !pausePanel.IsOpened)
            {
                pausePanel.Open();
            }
        }
    }

    public void SetAllowPausePanelOpening(bool allow)
    {
        IsPausePanelOpeningAllowed = allow;
    }

    public void SetAllowGiveUp(bool allow)
    {
        IsGiveUpAllowed = allow;
    }

    #endregion

    #region Visibility

    /// <summary>
    /// Hides every root (dev command HIDEUI); world effects check IsHidden before showing numbers.
    /// </summary>
    public void Hide()
    {
        IsHidden = true;
        foreach (UIRoot root in roots)
        {
            if (root) root.MakeVisible(false);
        }
    }

    public void Show()
    {
        IsHidden = false;
        foreach (UIRoot root in roots)
        {
            // AltWorld roots stay hidden as they start.
            if (root && root.type != EUIObjectPoolingParent.AltWorld) root.MakeVisible(true);
        }
    }

    #endregion

    #region Player

    /// <summary>
    /// Hands the local player to every player-settable element under the roots. Children of a
    /// UI_PlayerSetterContauner get it from their container, the game over label's HUD menu from
    /// the label.
    /// </summary>
    public void ConnectPlayerObject(GameObject playerObject)
    {
        connectedPlayerObject = playerObject;
        foreach (IUIPlayerSettable settable in GetPlayerSettables())
        {
            settable.Connect(playerObject);
        }
    }

    public void DisconnectPlayerObject()
    {
        connectedPlayerObject = null;
        foreach (IUIPlayerSettable settable in GetPlayerSettables())
        {
            settable.Disconnect();
        }
    }

    private List<IUIPlayerSettable> GetPlayerSettables()
    {
        RefreshRoots();

        List<IUIPlayerSettable> result = new List<IUIPlayerSettable>();
        foreach (UIRoot root in roots)
        {
            if (!root) continue;
            foreach (IUIPlayerSettable settable in root.GetComponentsInChildren<IUIPlayerSettable>(true))
            {
                Transform parent = (settable as Component).transform.parent;
                if (parent && parent.GetComponent<UI_PlayerSetterContauner>()) continue;
                // The game over label hands the player on to its own HUD menu.
                UI_GameOverLabel gameOver = (settable as Component).GetComponentInParent<UI_GameOverLabel>(true);
                if (gameOver && ReferenceEquals(gameOver.hudButtons, settable)) continue;
                if (!result.Contains(settable)) result.Add(settable);
            }
        }
        return result;
    }

    #endregion
}
