// The start's part of the engine and of the player, shared with the tests: a scene's objects made as Unity loads a
// scene (data/Scenes/<scene>/: each file one of its root objects, a prefab made in file-name order; a folder named
// after a file holds the objects made under that one), the project's input actions, the title answered and its
// start button pressed (a host) or its Join button (a client), and a line typed into the game's dev command line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Mirror;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class GameStart
{
    public const float FrameTime = 1f / 60f;

    /// <summary>
    /// The project's input actions (Unity keeps them in an .inputactions asset; built in code here), made with the
    /// first scene and kept for the scenes loaded after it.
    /// </summary>
    public static InputActionAsset Actions { get; private set; }

    public static void Tick(int frames)
    {
        for (int i = 0; i < frames && !Application.quitRequested; i++) EngineLoop.Tick(FrameTime);
    }

    #region Scenes

    /// <summary>
    /// Makes the objects the scene holds (the first scene, and each scene the game loads). As when Unity loads a
    /// scene, every object exists before the first Awake; then they wake in the scene's order.
    /// </summary>
    public static void BuildScene(Scene scene)
    {
        if (!Directory.Exists(Path.Combine(Application.dataPath, "Scenes", scene.name)))
        {
            Console.WriteLine("start: no objects for scene " + scene.name);
            return;
        }
        if (!Actions) Actions = BuildActions();
        List<(GameObject go, bool active)> made = new List<(GameObject, bool)>();
        MakeObjects("Scenes/" + scene.name, null, made);
        foreach (var (go, active) in made) go.SetActive(active);
    }

    static void MakeObjects(string path, Transform parent, List<(GameObject go, bool active)> made)
    {
        string folder = Path.Combine(Application.dataPath, path);
        foreach (string file in Directory.GetFiles(folder, "*.json").OrderBy(f => f, StringComparer.Ordinal))
        {
            string name = Path.GetFileNameWithoutExtension(file);
            GameObject prefab = Resources.Load<GameObject>(path + "/" + name);
            SetInputReferences(prefab);
            bool active = prefab.activeSelf;
            prefab.SetActive(false);
            GameObject go = UnityEngine.Object.Instantiate(prefab, parent);
            prefab.SetActive(active);
            go.name = prefab.name;
            made.Add((go, active));
            WireInput(go);
            if (Directory.Exists(Path.Combine(folder, name))) MakeObjects(path + "/" + name, go.transform, made);
        }
    }

    // The scene's references into the input actions asset, set on the prefab as the editor keeps them.
    static void SetInputReferences(GameObject prefab)
    {
        InputActionReference Ref(string action) => InputActionReference.Create(Actions.FindAction(action, true));
        foreach (PlayerInput input in prefab.GetComponentsInChildren<PlayerInput>(true)) input.actions = Actions;
        foreach (InputSystemUIInputModule module in prefab.GetComponentsInChildren<InputSystemUIInputModule>(true))
        {
            module.move = Ref("UI/Navigate");
            module.submit = Ref("UI/Submit");
            module.cancel = Ref("UI/Cancel");
        }
        foreach (UIManager manager in prefab.GetComponentsInChildren<UIManager>(true)) manager.escapeAction = Ref("UI/Cancel");
        foreach (UI_OptionsPanel options in prefab.GetComponentsInChildren<UI_OptionsPanel>(true)) options.actions = Actions;
        foreach (UIInputModule module in prefab.GetComponentsInChildren<UIInputModule>(true))
        {
            module.prevTabAction = Ref("UI/PrevTab");
            module.nextTabAction = Ref("UI/NextTab");
            module.prevTabUIAction = Ref("UI/PrevTabUI");
            module.nextTabUIAction = Ref("UI/NextTabUI");
            module.rotateItemControlAction = Ref("UI/RotateItem");
            module.throwItemControlAction = Ref("UI/ThrowItem");
            module.engraveTabletAction = Ref("UI/EngraveTablet");
            module.showDetailTooltipAction = Ref("UI/ShowDetailTooltip");
            module.rightStickScrollAction = Ref("UI/RightStickScroll");
        }
    }

    // PlayerInput's action events, wired as in the scene to the Handle<Action> / HandleOn<Action> methods of
    // the behaviours beside it.
    static void WireInput(GameObject go)
    {
        foreach (PlayerInput input in go.GetComponentsInChildren<PlayerInput>(true))
        {
            Dictionary<string, Action<InputAction.CallbackContext>> handlers = new Dictionary<string, Action<InputAction.CallbackContext>>();
            foreach (MonoBehaviour behaviour in input.GetComponents<MonoBehaviour>())
            {
                foreach (MethodInfo m in behaviour.GetType().GetMethods())
                {
                    ParameterInfo[] p = m.GetParameters();
                    if (!m.Name.StartsWith("Handle") || p.Length != 1 || p[0].ParameterType != typeof(InputAction.CallbackContext)) continue;
                    string action = m.Name.Substring(m.Name.StartsWith("HandleOn") ? 8 : 6);
                    handlers[action] = m.CreateDelegate<Action<InputAction.CallbackContext>>(behaviour);
                }
            }
            input.onActionTriggered += context =>
            {
                if (handlers.TryGetValue(context.action.name, out var handler)) handler(context);
            };
        }
    }

    // Each binding is in its control scheme's group (PlayerInput binds the current scheme's only).
    const string KeyboardAndMouse = "Keyboard&Mouse";

    static InputActionAsset BuildActions()
    {
        InputActionAsset asset = ScriptableObject.CreateInstance<InputActionAsset>();
        asset.name = "PlayerControls";
        InputActionMap player = asset.AddActionMap("Player");
        player.AddAction("Move", InputActionType.Value);
        player.AddAction("Aim", InputActionType.Value, "<Mouse>/position", KeyboardAndMouse);
        foreach (var (name, binding) in new[]
        {
            ("Dash", "<Keyboard>/space"), ("Fire", "<Mouse>/leftButton"), ("SubFire", "<Mouse>/rightButton"),
            ("Ping", "<Mouse>/middleButton"), ("Reload", "<Keyboard>/r"), ("ActivateCastMode", "<Keyboard>/leftShift"),
            ("UseItem", "<Keyboard>/q"), ("Interactive", "<Keyboard>/f"),
            ("Chat", "<Keyboard>/t"), ("OpenCharacterStatusPanel", "<Keyboard>/tab"), ("OpenStatsPanel", "<Keyboard>/c"),
            ("OpenPassivePanel", "<Keyboard>/p"), ("OpenPresetPanel", "<Keyboard>/o"), ("OpenLevelUpPanel", "<Keyboard>/l"),
            ("OpenDevCommandPanel", "<Keyboard>/backquote"), ("OpenMapPanel", "<Keyboard>/m"),
        })
        {
            player.AddAction(name, InputActionType.Button, binding, KeyboardAndMouse);
        }
        // Read as a scroll: each change steps once, by its sign.
        player.AddAction("SelectNextQuickSlotItem", InputActionType.PassThrough, "<Keyboard>/e", KeyboardAndMouse);
        InputActionMap magicKeyboard = asset.AddActionMap("Magic_Keyboard");
        InputActionMap magicJoystick = asset.AddActionMap("Magic_Joystick");
        for (int i = 1; i <= 8; i++)
        {
            magicKeyboard.AddAction("QuickCast" + i, InputActionType.Button, "<Keyboard>/" + i, KeyboardAndMouse);
            magicJoystick.AddAction("QuickCast" + i + "J", InputActionType.Button);
        }
        InputActionMap ui = asset.AddActionMap("UI");
        ui.AddAction("Navigate", InputActionType.Value);
        ui.AddAction("Point", InputActionType.Value, "<Mouse>/position", KeyboardAndMouse);
        foreach (var (name, binding) in new[]
        {
            ("Submit", "<Keyboard>/enter"), ("Cancel", "<Keyboard>/escape"), ("Click", "<Mouse>/leftButton"),
            ("PrevTab", "<Keyboard>/q"), ("NextTab", "<Keyboard>/e"), ("PrevTabUI", "<Keyboard>/z"), ("NextTabUI", "<Keyboard>/x"),
            ("RotateItem", "<Keyboard>/r"), ("ThrowItem", "<Keyboard>/g"), ("EngraveTablet", "<Keyboard>/v"),
            ("ShowDetailTooltip", "<Keyboard>/leftAlt"),
        })
        {
            ui.AddAction(name, InputActionType.Button, binding, KeyboardAndMouse);
        }
        ui.AddAction("RightStickScroll", InputActionType.Value);
        // The gamepad's bindings beside the keyboard's and mouse's, and the two control schemes.
        foreach (var (name, binding) in new[]
        {
            ("Player/Move", "<Gamepad>/leftStick"), ("Player/Aim", "<Gamepad>/rightStick"), ("Player/Fire", "<Gamepad>/rightTrigger"),
            ("Player/SubFire", "<Gamepad>/leftTrigger"), ("Player/Dash", "<Gamepad>/buttonSouth"), ("Player/Interactive", "<Gamepad>/buttonWest"),
            ("Player/Reload", "<Gamepad>/buttonNorth"), ("Player/UseItem", "<Gamepad>/buttonEast"), ("Player/Ping", "<Gamepad>/rightStickPress"),
            ("Player/ActivateCastMode", "<Gamepad>/leftShoulder"), ("Player/SelectNextQuickSlotItem", "<Gamepad>/rightShoulder"),
            ("Player/OpenCharacterStatusPanel", "<Gamepad>/dpad/up"), ("Player/OpenStatsPanel", "<Gamepad>/dpad/left"),
            ("Player/OpenPassivePanel", "<Gamepad>/dpad/right"), ("Player/OpenMapPanel", "<Gamepad>/dpad/down"), ("Player/OpenPresetPanel", "<Gamepad>/select"),
            ("UI/Navigate", "<Gamepad>/leftStick"), ("UI/Submit", "<Gamepad>/buttonSouth"), ("UI/Cancel", "<Gamepad>/buttonEast"),
            ("UI/PrevTab", "<Gamepad>/leftShoulder"), ("UI/NextTab", "<Gamepad>/rightShoulder"), ("UI/PrevTabUI", "<Gamepad>/leftShoulder"),
            ("UI/NextTabUI", "<Gamepad>/rightShoulder"), ("UI/RotateItem", "<Gamepad>/buttonNorth"), ("UI/ThrowItem", "<Gamepad>/buttonWest"),
            ("UI/EngraveTablet", "<Gamepad>/rightStickPress"), ("UI/ShowDetailTooltip", "<Gamepad>/leftStickPress"), ("UI/RightStickScroll", "<Gamepad>/rightStick"),
        })
        {
            asset.FindAction(name, true).AddBinding(binding, "Gamepad");
        }
        asset.AddControlScheme(KeyboardAndMouse).WithRequiredDevice("<Keyboard>").WithRequiredDevice("<Mouse>");
        asset.AddControlScheme("Gamepad").WithRequiredDevice("<Gamepad>");
        return asset;
    }

    #endregion

    #region Boot

    /// <summary>
    /// As a player does on the title: answers its questions (a cloud save that differs: the local one is kept;
    /// photosensitivity notice; data collection: declined; language: the one shown) and presses the start button
    /// once the title lets it be pressed. A new profile then asks for the player's name: the one given is typed
    /// (else the one offered is kept) and confirmed, after newProfile has had the fresh profile and run. The
    /// buttons call what the scene data sets on their onClick; the title shows the profile button instead of the
    /// start button for the Steam app, and as the profile panel is not part of this code, the scene has that
    /// button start the selected profile as the start button does. True once the start button was pressed.
    /// </summary>
    public static bool PressStart(string playerName = null, Action newProfile = null)
    {
        bool pressed = false;
        for (int i = 0; i < 1200 && !pressed; i++)
        {
            AnswerTitle();
            pressed = Click(FindButton("GameStartButton")) || Click(FindButton("ChangeProfileButton"));
            if (!pressed) Tick(1);
        }
        bool named = false;
        for (int i = 0; i < 600 && pressed && !NetworkServer.active; i++)
        {
            UI_MessageBox_InputYesNo nameBox = UIManager.Instance.GetElement<UI_MessageBox_InputYesNo>();
            if (!named && nameBox && nameBox.IsOpened)
            {
                named = true;
                newProfile?.Invoke();
                if (playerName != null) nameBox.input.text = playerName;
            }
            if (!Click(nameBox ? nameBox.yesButton : null)) Tick(1);
        }
        return pressed;
    }

    // The title's questions answered as a player answers them (see PressStart).
    static void AnswerTitle()
    {
        Click(ButtonOf<UI_CloudSaveComparer>("LocalButton"));
        Click(ButtonOf<UI_EAScreen>("CloseButton"));
        Click(ButtonOf<UI_DataAgreementPanel>("DeclineButton"));
        UI_LanguagePanel language = UnityEngine.Object.FindObjectOfType<UI_LanguagePanel>();
        if (language && language.defaultSelectable) Click(language.defaultSelectable.GetComponent<Button>());
    }

    /// <summary>
    /// As a player joins another's game from the title: answers its questions as PressStart does, types the host's
    /// address into the IP field and presses Join once the title lets it be pressed. Join plays the selected
    /// profile, so it needs a saved one. True once the client started connecting.
    /// </summary>
    public static bool PressJoin(string address)
    {
        for (int i = 0; i < 1200 && !NetworkClient.active; i++)
        {
            AnswerTitle();
            UI_TitleLobby title = UnityEngine.Object.FindObjectOfType<UI_TitleLobby>();
            if (title) title.ipField.text = address;
            if (!Click(FindButton("JoinButton"))) Tick(1);
        }
        return NetworkClient.active;
    }

    /// <summary>
    /// Ticks until the host's player has spawned and arrived on the run's first floor, and the camera shows that
    /// floor finished; null if no player spawned. A joining client (paced) waits on another process: its frames
    /// take the engine's time, and it stops waiting when its connection ends.
    /// </summary>
    public static PlayerAvatar WaitForPlayer(bool paced = false)
    {
        void Frame()
        {
            Tick(1);
            if (paced) System.Threading.Thread.Sleep((int)(FrameTime * 1000));
        }
        int frames = paced ? 60 * 60 : 600;
        for (int i = 0; i < frames && NetworkClient.localPlayer == null && (!paced || NetworkClient.active); i++) Frame();
        if (NetworkClient.localPlayer == null) return null;
        PlayerAvatar avatar = NetworkClient.localPlayer.GetComponent<PlayerAvatar>();
        bool Shown()
        {
            FloorGenerator floor = GameCamera.Instance ? GameCamera.Instance.CurrentSeeingFloor : null;
            return floor && !string.IsNullOrEmpty(avatar.currentFloorGuid) && floor.guid == avatar.currentFloorGuid && floor.IsFloorFinalized;
        }
        for (int i = 0; i < (paced ? 60 * 60 : 1200) && !Shown() && (!paced || NetworkClient.active); i++) Frame();
        return avatar;
    }

    #endregion

    #region Input

    /// <summary>
    /// A line for the game's dev command line: opened (the game opens it with its key in test builds only,
    /// ScreenFader.IsTestMode), typed, and submitted as the Enter key does.
    /// </summary>
    public static void TypeCommand(string line)
    {
        UI_DevCommandlinePanel panel = UIManager.Instance.GetElement<UI_DevCommandlinePanel>();
        if (!panel.IsOpened)
        {
            panel.Open();
            Tick(1);
        }
        Submit(panel.command, line);
    }

    // A text put into an input field and submitted as the Enter key does.
    static void Submit(TMPro.TMP_InputField field, string text)
    {
        field.text = text;
        ExecuteEvents.Execute(field.gameObject, new BaseEventData(EventSystem.current), ExecuteEvents.submitHandler);
        Tick(2);
    }

    /// <summary>
    /// Taps an action ("Map/Action", or an action's name) as its key would, or the gamepad's button; false if the
    /// gamepad has no binding for it.
    /// </summary>
    public static bool Press(string action, bool pad = false)
    {
        InputAction pressed = Actions.FindAction(action, true);
        InputControl control = ControlOf(pressed, pad);
        if (control == null) return false;
        Drive(pressed, control, 1f);
        Tick(1);
        Drive(pressed, control, 0f);
        Tick(1);
        return true;
    }

    /// <summary>The button of that name on a shown T.</summary>
    public static Button ButtonOf<T>(string name) where T : Component
    {
        T shown = UnityEngine.Object.FindObjectOfType<T>();
        return shown ? shown.GetComponentsInChildren<Button>().FirstOrDefault(b => b.name == name) : null;
    }

    /// <summary>The shown button (or toggle) of that name.</summary>
    public static Selectable FindButton(string name) => UnityEngine.Object.FindObjectsOfType<Selectable>().FirstOrDefault(b => b.name == name && (b is Button || b is Toggle));

    /// <summary>
    /// A shown UI element: "Name" the first of that name, "Name[n]" the n-th (from 1, in the order of the
    /// hierarchy), "Name[x,y]" the inventory icon of that cell, "Name[text]" the one that shows that text; each may
    /// start with "Panel/" to look only in that panel.
    /// </summary>
    public static GameObject FindElement(string element)
    {
        // "Panel/Name…" looks only under an object of that name, or with a component of that type.
        int open = element.IndexOf('['), slash = element.IndexOf('/');
        string scope = slash >= 0 && (open < 0 || slash < open) ? element.Substring(0, slash) : null;
        if (scope != null)
        {
            element = element.Substring(slash + 1);
            open = element.IndexOf('[');
        }
        string name = open < 0 ? element : element.Substring(0, open);
        string which = open < 0 ? null : element.Substring(open + 1).TrimEnd(']');
        List<GameObject> named = UnityEngine.Object.FindObjectsOfType<Transform>().Select(t => t.gameObject).Where(g => g.name == name &&
            (scope == null || g.GetComponentsInParent<Component>(true).Any(c => c.name == scope || c.GetType().Name == scope))).ToList();
        List<int> Order(Transform t) => t.parent ? Order(t.parent).Append(t.GetSiblingIndex()).ToList() : new List<int> { t.GetSiblingIndex() };
        int Compare(List<int> a, List<int> b) => a.Zip(b, (x, y) => x.CompareTo(y)).FirstOrDefault(c => c != 0) is int c && c != 0 ? c : a.Count.CompareTo(b.Count);
        named.Sort((a, b) => Compare(Order(a.transform), Order(b.transform)));
        string[] cell = which?.Split(',');
        if (which == null) return named.FirstOrDefault();
        if (int.TryParse(which, out int n)) return named.ElementAtOrDefault(n - 1);
        if (cell.Length == 2 && int.TryParse(cell[0], out int x) && int.TryParse(cell[1], out int y))
        {
            return named.FirstOrDefault(g => g.GetComponent<UI_NewInventoryIcon>() is UI_NewInventoryIcon icon && icon && icon.X == x && icon.Y == y);
        }
        return named.FirstOrDefault(g => g.GetComponentsInChildren<TMPro.TMP_Text>().Any(t => t.text != null && t.text.Contains(which, StringComparison.OrdinalIgnoreCase)) ||
            g.GetComponentsInChildren<Text>().Any(t => t.text != null && t.text.Contains(which, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Clicks an element as the pointer would: a button as Click(Button) does; else pointer down, up and click go
    /// to the first of it or its parents that handles each. False if it is not shown.
    /// </summary>
    public static bool Click(GameObject element)
    {
        if (!element || !element.activeInHierarchy) return false;
        if (element.GetComponent<Button>() is Button button && button) return Click(button);
        PointerEventData pointer = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left };
        pointer.pointerPress = ExecuteEvents.ExecuteHierarchy(element, pointer, ExecuteEvents.pointerDownHandler);
        ExecuteEvents.ExecuteHierarchy(element, pointer, ExecuteEvents.pointerUpHandler);
        ExecuteEvents.ExecuteHierarchy(element, pointer, ExecuteEvents.pointerClickHandler);
        Tick(1);
        return true;
    }

    /// <summary>
    /// Drags one element onto another with the left button as the event system hands it on: pointer down and
    /// begin drag on what is dragged, drag, then on release pointer up, drop on the target (or the first of its
    /// parents that takes a drop) and end drag. False if nothing there can be dragged.
    /// </summary>
    public static bool Drag(GameObject from, GameObject to)
    {
        GameObject dragged = from && from.activeInHierarchy ? ExecuteEvents.GetEventHandler<IDragHandler>(from) : null;
        if (!dragged || !to || !to.activeInHierarchy) return false;
        PointerEventData pointer = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left, pointerDrag = dragged };
        pointer.pointerPress = ExecuteEvents.ExecuteHierarchy(from, pointer, ExecuteEvents.pointerDownHandler);
        ExecuteEvents.Execute(dragged, pointer, ExecuteEvents.initializePotentialDrag);
        Tick(1);
        pointer.dragging = true;
        ExecuteEvents.Execute(dragged, pointer, ExecuteEvents.beginDragHandler);
        ExecuteEvents.Execute(dragged, pointer, ExecuteEvents.dragHandler);
        Tick(1);
        pointer.pointerEnter = to;
        ExecuteEvents.Execute(pointer.pointerPress, pointer, ExecuteEvents.pointerUpHandler);
        ExecuteEvents.ExecuteHierarchy(to, pointer, ExecuteEvents.dropHandler);
        pointer.dragging = false;
        ExecuteEvents.Execute(dragged, pointer, ExecuteEvents.endDragHandler);
        Tick(1);
        return true;
    }

    /// <summary>Selects an element in the event system (deselect and select events), as navigation does.</summary>
    public static bool Select(GameObject element)
    {
        if (!element || !element.activeInHierarchy) return false;
        EventSystem.current.SetSelectedGameObject(element);
        Tick(1);
        return true;
    }

    /// <summary>
    /// Types a text into the focused input field and submits it as the Enter key does; false if no field has the
    /// focus.
    /// </summary>
    public static bool Type(string text)
    {
        TMPro.TMP_InputField field = UnityEngine.Object.FindObjectsOfType<TMPro.TMP_InputField>().FirstOrDefault(f => f.isFocused);
        if (!field) return false;
        Submit(field, text);
        return true;
    }

    /// <summary>
    /// The control that drives an action from the gamepad (one is plugged in on first use), or from the keyboard
    /// and mouse (the keyboard itself for an action with no key of its own, as the keys of a composite), whichever
    /// scheme is current; null if the gamepad has no binding for it.
    /// </summary>
    public static InputControl ControlOf(InputAction action, bool pad)
    {
        if (pad && Gamepad.current == null) InputSystem.AddDevice<Gamepad>();
        InputDevice[] devices = pad ? new InputDevice[] { Gamepad.current } : new InputDevice[] { Keyboard.current, Mouse.current };
        InputControl control = action.bindings.SelectMany(b => devices.Select(d => InputControlPath.TryFindControl(d, b.effectivePath))).FirstOrDefault(c => c != null);
        return control ?? (pad ? null : Keyboard.current);
    }

    /// <summary>
    /// Sets an action's value as its control gives it: a bound button or stick is pressed or moved on its device
    /// (so code that reads the key sees it too); the keyboard, for an action with no key of its own, sets the
    /// action.
    /// </summary>
    public static void Drive<TValue>(InputAction action, InputControl control, TValue value) where TValue : struct
    {
        if (control is InputControl<TValue> bound) bound.SetValue(value);
        else action.SetValue(value, control);
    }

    /// <summary>Clicks a shown, pressable button (or toggle) as the pointer would; false if there is none.</summary>
    public static bool Click(Selectable button)
    {
        if (!button || !button.isActiveAndEnabled || !button.IsInteractable()) return false;
        ExecuteEvents.Execute(button.gameObject, new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left }, ExecuteEvents.pointerClickHandler);
        Tick(1);
        return true;
    }

    #endregion
}
