// The start: plays the engine's part and boots the game (README.md, "The start").
// Unity would load the first scene and run its objects. Here a scene is the folder data/Scenes/<scene>/: each
// file is one of its root objects (a prefab, made in file-name order), and a folder named after a file holds
// the objects made under that one. The start makes them, answers the title as a player would and presses its
// start button (a host), then types each line of standard input into the game's own dev command line; lines
// that start with ':' are the host's own (:help lists them).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class Program
{
    const float FrameTime = 1f / 60f;

    // The project's input actions (Unity keeps them in an .inputactions asset; built in code here).
    static readonly InputActionAsset actions = BuildActions();

    static int errors;

    public static int Main(string[] args)
    {
        // The engine loads the game's scripts before the first scene (assets name their types).
        Assembly.Load("Game");
        Application.logMessageReceived += (message, stack, type) =>
        {
            if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert) errors++;
        };
        SceneManager.buildScene += BuildScene;
        BuildScene(SceneManager.GetActiveScene());
        StartHost();

        string line;
        while (!Application.quitRequested && (line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            try
            {
                if (line.StartsWith(":")) HostCommand(line.Substring(1).Split(' ', StringSplitOptions.RemoveEmptyEntries));
                else TypeCommand(line);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        Application.Quit();
        Console.WriteLine("start: quit, " + errors + " error(s) logged");
        return 0;
    }

    static void Tick(int frames)
    {
        for (int i = 0; i < frames && !Application.quitRequested; i++) EngineLoop.Tick(FrameTime);
    }

    #region Scenes

    // Makes the objects the scene holds (the first scene, and each scene the game loads). As when Unity loads
    // a scene, every object exists before the first Awake; then they wake in the scene's order.
    static void BuildScene(Scene scene)
    {
        if (!Directory.Exists(Path.Combine(Application.dataPath, "Scenes", scene.name)))
        {
            Console.WriteLine("start: no objects for scene " + scene.name);
            return;
        }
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
        InputActionReference Ref(string action) => InputActionReference.Create(actions.FindAction(action, true));
        foreach (PlayerInput input in prefab.GetComponentsInChildren<PlayerInput>(true)) input.actions = actions;
        foreach (InputSystemUIInputModule module in prefab.GetComponentsInChildren<InputSystemUIInputModule>(true))
        {
            module.move = Ref("UI/Navigate");
            module.submit = Ref("UI/Submit");
            module.cancel = Ref("UI/Cancel");
        }
        foreach (UIManager manager in prefab.GetComponentsInChildren<UIManager>(true)) manager.escapeAction = Ref("UI/Cancel");
        foreach (UI_OptionsPanel options in prefab.GetComponentsInChildren<UI_OptionsPanel>(true)) options.actions = actions;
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

    static InputActionAsset BuildActions()
    {
        InputActionAsset asset = ScriptableObject.CreateInstance<InputActionAsset>();
        asset.name = "PlayerControls";
        InputActionMap player = asset.AddActionMap("Player");
        player.AddAction("Move", InputActionType.Value);
        player.AddAction("Aim", InputActionType.Value, "<Mouse>/position");
        foreach (var (name, binding) in new[]
        {
            ("Dash", "<Keyboard>/space"), ("Fire", "<Mouse>/leftButton"), ("SubFire", "<Mouse>/rightButton"),
            ("Ping", "<Mouse>/middleButton"), ("Reload", "<Keyboard>/r"), ("ActivateCastMode", "<Keyboard>/leftShift"),
            ("UseItem", "<Keyboard>/q"), ("SelectNextQuickSlotItem", "<Keyboard>/e"), ("Interactive", "<Keyboard>/f"),
            ("Chat", "<Keyboard>/t"), ("OpenCharacterStatusPanel", "<Keyboard>/tab"), ("OpenStatsPanel", "<Keyboard>/c"),
            ("OpenPassivePanel", "<Keyboard>/p"), ("OpenPresetPanel", "<Keyboard>/o"), ("OpenLevelUpPanel", "<Keyboard>/l"),
            ("OpenDevCommandPanel", "<Keyboard>/backquote"), ("OpenMapPanel", "<Keyboard>/m"),
        })
        {
            player.AddAction(name, InputActionType.Button, binding);
        }
        InputActionMap magicKeyboard = asset.AddActionMap("Magic_Keyboard");
        InputActionMap magicJoystick = asset.AddActionMap("Magic_Joystick");
        for (int i = 1; i <= 8; i++)
        {
            magicKeyboard.AddAction("QuickCast" + i, InputActionType.Button, "<Keyboard>/" + i);
            magicJoystick.AddAction("QuickCast" + i + "J", InputActionType.Button);
        }
        InputActionMap ui = asset.AddActionMap("UI");
        ui.AddAction("Navigate", InputActionType.Value);
        ui.AddAction("Point", InputActionType.Value, "<Mouse>/position");
        foreach (var (name, binding) in new[]
        {
            ("Submit", "<Keyboard>/enter"), ("Cancel", "<Keyboard>/escape"), ("Click", "<Mouse>/leftButton"),
            ("PrevTab", "<Keyboard>/q"), ("NextTab", "<Keyboard>/e"), ("PrevTabUI", "<Keyboard>/z"), ("NextTabUI", "<Keyboard>/x"),
            ("RotateItem", "<Keyboard>/r"), ("ThrowItem", "<Keyboard>/g"), ("EngraveTablet", "<Keyboard>/v"),
            ("ShowDetailTooltip", "<Keyboard>/leftAlt"),
        })
        {
            ui.AddAction(name, InputActionType.Button, binding);
        }
        ui.AddAction("RightStickScroll", InputActionType.Value);
        return asset;
    }

    #endregion

    #region Boot

    // As a player does on the title: answers its questions (a cloud save that differs: the local one is kept;
    // photosensitivity notice; data collection: declined; language: the one shown), presses the start button once
    // the title lets it be pressed, takes the name offered for a new profile; then the run's first floor is
    // made and the player taken there. The buttons call what the scene data sets on their onClick; the title
    // shows the profile button instead of the start button for the Steam app, and as the profile panel is not
    // part of this code, the scene has that button start the selected profile as the start button does.
    static void StartHost()
    {
        bool pressed = false;
        for (int i = 0; i < 1200 && !pressed; i++)
        {
            Click(ButtonOf<UI_CloudSaveComparer>("LocalButton"));
            Click(ButtonOf<UI_EAScreen>("CloseButton"));
            Click(ButtonOf<UI_DataAgreementPanel>("DeclineButton"));
            UI_LanguagePanel language = UnityEngine.Object.FindObjectOfType<UI_LanguagePanel>();
            if (language && language.defaultSelectable) Click(language.defaultSelectable.GetComponent<Button>());
            pressed = Click(FindButton("GameStartButton")) || Click(FindButton("ChangeProfileButton"));
            if (!pressed) Tick(1);
        }
        for (int i = 0; i < 600 && pressed && NetworkClient.localPlayer == null; i++)
        {
            Click(UIManager.Instance.GetElement<UI_MessageBox_InputYesNo>()?.yesButton);
            Tick(1);
        }
        if (NetworkClient.localPlayer == null)
        {
            Console.WriteLine("start: no player: " + (pressed ? "server " + (NetworkServer.active ? "up" : "down") : "the title's start button could not be pressed"));
            return;
        }
        PlayerAvatar avatar = NetworkClient.localPlayer.GetComponent<PlayerAvatar>();
        for (int i = 0; i < 1200 && string.IsNullOrEmpty(avatar.currentFloorGuid); i++) Tick(1);
        FloorGenerator floor = GameCamera.Instance ? GameCamera.Instance.CurrentSeeingFloor : null;
        Console.WriteLine("start: host up, " + avatar.name + " at " + avatar.transform.position + (floor ? " on " + floor.name : " (no floor yet)"));
    }

    #endregion

    #region Input lines

    // A line for the game's dev command line: opened (the game opens it with its key in test builds only,
    // ScreenFader.IsTestMode), typed, and submitted as the Enter key does.
    static void TypeCommand(string line)
    {
        UI_DevCommandlinePanel panel = UIManager.Instance.GetElement<UI_DevCommandlinePanel>();
        if (!panel.IsOpened)
        {
            panel.Open();
            Tick(1);
        }
        panel.command.text = line;
        ExecuteEvents.Execute(panel.command.gameObject, new BaseEventData(EventSystem.current), ExecuteEvents.submitHandler);
        Tick(2);
    }

    static void HostCommand(string[] words)
    {
        string rest = string.Join(" ", words.Skip(1));
        switch (words.Length > 0 ? words[0].ToLowerInvariant() : "")
        {
            case "tick":
                Tick(words.Length > 1 ? int.Parse(words[1]) : 1);
                break;
            case "press":
                InputAction action = actions.FindAction(rest, true);
                action.Press();
                Tick(1);
                action.Release();
                Tick(1);
                break;
            case "hold":
                Hold(actions.FindAction(words[1], true), words.Length > 2 ? words[2] : null);
                break;
            case "release":
                Release(actions.FindAction(rest, true));
                break;
            case "click":
                if (!Click(FindButton(rest))) Console.WriteLine("start: no button " + rest + " to press");
                break;
            case "print":
                Print(rest.Length > 0 ? rest : "player");
                break;
            case "quit":
                Application.Quit();
                break;
            default:
                Console.WriteLine("start: host lines: :tick [frames], :press <action>, :hold <action> [x[,y]], :release <action>, " +
                    ":click <button>, :print player|money|ui|scene|<object or UI element>, :quit; actions: " +
                    string.Join(" ", actions.actionMaps.SelectMany(m => m.actions).Select(a => a.ToString())));
                break;
        }
    }

    // Holds a button, or sets a value action (a stick direction "x,y", a float) until released, when it goes
    // back to its default.
    static void Hold(InputAction action, string value)
    {
        float[] v = value?.Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
        if (v == null)
        {
            action.Press();
            releases[action] = () => action.Release();
        }
        else if (v.Length == 1)
        {
            action.SetValue(v[0]);
            releases[action] = () => action.SetValue(0f);
        }
        else
        {
            action.SetValue(new Vector2(v[0], v[1]));
            releases[action] = () => action.SetValue(Vector2.zero);
        }
        Tick(1);
    }

    static readonly Dictionary<InputAction, Action> releases = new Dictionary<InputAction, Action>();

    static void Release(InputAction action)
    {
        if (releases.Remove(action, out Action release)) release();
        else action.Release();
        Tick(1);
    }

    // The button of that name on a shown T.
    static Button ButtonOf<T>(string name) where T : Component
    {
        T shown = UnityEngine.Object.FindObjectOfType<T>();
        return shown ? shown.GetComponentsInChildren<Button>().FirstOrDefault(b => b.name == name) : null;
    }

    static Button FindButton(string name) => UnityEngine.Object.FindObjectsOfType<Button>().FirstOrDefault(b => b.name == name);

    // Clicks a shown, pressable button as the pointer would.
    static bool Click(Button button)
    {
        if (!button || !button.isActiveAndEnabled || !button.IsInteractable()) return false;
        ExecuteEvents.Execute(button.gameObject, new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left }, ExecuteEvents.pointerClickHandler);
        Tick(1);
        return true;
    }

    static void Print(string what)
    {
        PlayerAvatar avatar = NetworkClient.localPlayer ? NetworkClient.localPlayer.GetComponent<PlayerAvatar>() : null;
        switch (what.ToLowerInvariant())
        {
            case "player":
                if (!avatar) Console.WriteLine("player: none");
                else Console.WriteLine("player: " + avatar.name + " at " + avatar.transform.position + ", hp " + avatar.hp + "/" + avatar.MaxHp +
                    ", mp " + avatar.mp + ", money " + avatar.Money + (avatar.IsDead ? ", dead" : "") +
                    (GameCamera.Instance && GameCamera.Instance.CurrentSeeingFloor ? ", on " + GameCamera.Instance.CurrentSeeingFloor.name : ""));
                return;
            case "money":
                Console.WriteLine("money: " + (avatar ? avatar.Money.ToString() : "no player"));
                return;
            case "ui":
                Console.WriteLine("ui: " + string.Join(" | ", UIManager.Instance.AllControlStack.Select(g => string.Join(", ", g.Select(c => c.name)))) +
                    (UIManager.Instance.CurrentControlStack == null ? "(no panel holds control)" : ""));
                return;
            case "scene":
                Console.WriteLine("scene " + SceneManager.GetActiveScene().name + ":");
                foreach (GameObject root in SceneManager.GetActiveScene().GetRootGameObjects()) Console.WriteLine("  " + root.name + (root.activeSelf ? "" : " (inactive)"));
                return;
        }
        // An object by name, or a UI element by its type's name; shown with the texts it holds.
        GameObject target = UnityEngine.Object.FindObjectsOfType<Transform>(true).Select(t => t.gameObject)
            .FirstOrDefault(g => g.name == what || g.GetComponents<Component>().Any(c => c && c.GetType().Name == what));
        if (!target)
        {
            Console.WriteLine("start: nothing called " + what);
            return;
        }
        Console.WriteLine(target.name + (target.activeInHierarchy ? " (shown)" : " (hidden)") + ":");
        foreach (TMP_Text text in target.GetComponentsInChildren<TMP_Text>()) Console.WriteLine("  " + text.name + ": " + text.text);
        foreach (Text text in target.GetComponentsInChildren<Text>()) Console.WriteLine("  " + text.name + ": " + text.text);
    }

    #endregion
}
