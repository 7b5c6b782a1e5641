// The start: plays the engine's part and boots the game (README.md, "The start").
// Unity would load the first scene and run its objects. Here a scene is the folder data/Scenes/<scene>/: each
// file is one of its root objects (a prefab, made in file-name order), and a folder beside a file holds the
// objects made under that one. The start makes them, presses the title's start button (a host), then hands
// each line of standard input to the game's own dev command line; lines that start with ':' are the host's own.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class Program
{
    const float FrameTime = 1f / 60f;

    static readonly Assembly GameAssembly = Assembly.Load("Game");
    static readonly Type[] KnownTypes = GameAssembly.GetTypes().Concat(typeof(GameObject).Assembly.GetTypes()).ToArray();

    // The project's input actions (Unity keeps them in an .inputactions asset; built in code here).
    static InputActionAsset actions;

    // What the scenes' objects reference in the input actions asset: (component type, field, "Map/Action").
    static readonly (string type, string field, string action)[] ActionReferences =
    {
        ("InputSystemUIInputModule", "m_MoveAction", "UI/Navigate"),
        ("InputSystemUIInputModule", "m_SubmitAction", "UI/Submit"),
        ("InputSystemUIInputModule", "m_CancelAction", "UI/Cancel"),
        ("UIManager", "escapeAction", "UI/Cancel"),
        ("UIInputModule", "prevTabAction", "UI/PrevTab"),
        ("UIInputModule", "nextTabAction", "UI/NextTab"),
        ("UIInputModule", "prevTabUIAction", "UI/PrevTabUI"),
        ("UIInputModule", "nextTabUIAction", "UI/NextTabUI"),
        ("UIInputModule", "rotateItemControlAction", "UI/RotateItem"),
        ("UIInputModule", "throwItemControlAction", "UI/ThrowItem"),
        ("UIInputModule", "engraveTabletAction", "UI/EngraveTablet"),
        ("UIInputModule", "showDetailTooltipAction", "UI/ShowDetailTooltip"),
        ("UIInputModule", "rightStickScrollAction", "UI/RightStickScroll"),
    };

    // The scenes' buttons and what their onClick calls (the persistent calls Unity keeps in the scene). The
    // title shows the profile button instead of the start button for the Steam app; the profile panel is not
    // part of this code, so that button starts the selected profile as the start button does.
    static readonly (string button, string type, string method)[] ButtonCalls =
    {
        ("GameStartButton", "UI_TitleLobby", "NetworkHost"),
        ("ChangeProfileButton", "UI_TitleLobby", "NetworkHost"),
        ("OptionsButton", "UI_TitleLobby", "OpenOptionsPanel"),
        ("QuitButton", "UI_TitleLobby", "QuitGame"),
        ("AgreeButton", "UI_DataAgreementPanel", "Agree"),
        ("DeclineButton", "UI_DataAgreementPanel", "Decline"),
        ("EAConfirmButton", "UI_EAScreen", "Close"),
    };

    static int errors;

    public static int Main(string[] args)
    {
        Application.logMessageReceived += (message, stack, type) =>
        {
            if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert) errors++;
        };
        actions = BuildActions();
        SceneManager.buildScene += BuildScene;
        BuildScene(SceneManager.GetActiveScene());
        Tick(60);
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
        Console.WriteLine("start: quit; " + errors + " error(s) logged");
        return 0;
    }

    static void Tick(int frames)
    {
        for (int i = 0; i < frames && !Application.quitRequested; i++) EngineLoop.Tick(FrameTime);
    }

    #region Scenes

    // Makes the objects the scene holds (on the first scene and whenever the game loads a scene).
    static void BuildScene(Scene scene)
    {
        string folder = Path.Combine(Application.dataPath, "Scenes", scene.name);
        if (!Directory.Exists(folder))
        {
            Console.WriteLine("start: no objects for scene " + scene.name);
            return;
        }
        MakeObjects("Scenes/" + scene.name, null);
    }

    static void MakeObjects(string path, Transform parent)
    {
        string folder = Path.Combine(Application.dataPath, path);
        foreach (string file in Directory.GetFiles(folder, "*.json").OrderBy(f => f, StringComparer.Ordinal))
        {
            string asset = path + "/" + Path.GetFileNameWithoutExtension(file);
            SortedSet<string> missing = new SortedSet<string>();
            MissingTypes(asset, new HashSet<string>(), missing);
            if (missing.Count > 0)
            {
                Console.WriteLine("start: " + asset + " waits for " + string.Join(", ", missing) + " (not built yet)");
                continue;
            }
            GameObject prefab = Resources.Load<GameObject>(asset);
            SetInputReferences(prefab);
            GameObject go = UnityEngine.Object.Instantiate(prefab, parent);
            go.name = prefab.name;
            WireScene(go);
            string children = Path.Combine(folder, Path.GetFileNameWithoutExtension(file));
            if (Directory.Exists(children)) MakeObjects(asset, go.transform);
        }
    }

    // The types an asset names (and the assets it references name) that the game's build lacks.
    static void MissingTypes(string asset, HashSet<string> seen, SortedSet<string> missing)
    {
        if (!seen.Add(asset.ToLowerInvariant())) return;
        string file = Path.Combine(Application.dataPath, asset + ".json");
        if (!File.Exists(file)) return;
        string text = File.ReadAllText(file);
        foreach (Match m in Regex.Matches(text, "\"\\$type\"\\s*:\\s*\"([^\"]+)\""))
        {
            if (FindType(m.Groups[1].Value) == null) missing.Add(m.Groups[1].Value);
        }
        foreach (Match m in Regex.Matches(text, "\"@([^\"]+)\"")) MissingTypes(m.Groups[1].Value, seen, missing);
    }

    static Type FindType(string name)
    {
        if (name == "GameObject") return typeof(GameObject);
        return KnownTypes.FirstOrDefault(t => t.Name == name || t.FullName == name || t.FullName.Replace('+', '.') == name);
    }

    // The scene's references into the input actions asset, set on the prefab as the editor keeps them.
    static void SetInputReferences(GameObject prefab)
    {
        foreach (PlayerInput input in prefab.GetComponentsInChildren<PlayerInput>(true))
        {
            if (input.actions == null) input.actions = actions;
        }
        foreach (var (type, field, action) in ActionReferences)
        {
            Type t = FindType(type);
            if (t == null) continue;
            foreach (Component c in prefab.GetComponentsInChildren(t, true))
            {
                if (Get(c, field) == null) Set(c, field, InputActionReference.Create(actions.FindAction(action, true)));
            }
        }
    }

    // The scene's event wiring: buttons' persistent calls, and PlayerInput's action events to the
    // Handle<Action>/HandleOn<Action> methods beside it.
    static void WireScene(GameObject go)
    {
        foreach (var (button, type, method) in ButtonCalls)
        {
            Type t = FindType(type);
            foreach (Button b in go.GetComponentsInChildren<Button>(true).Where(b => b.name == button))
            {
                Component target = t == null ? null : b.GetComponentInParent(t, true);
                if (target != null) b.onClick.AddListener(() => Call(target, method));
            }
        }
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
                    handlers[action] = (Action<InputAction.CallbackContext>)m.CreateDelegate(typeof(Action<InputAction.CallbackContext>), behaviour);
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

    // As the player does on the title: the start button, then the first-run questions if the game asks them.
    static void StartHost()
    {
        if (!Click("GameStartButton") && !Click("ChangeProfileButton"))
        {
            Console.WriteLine("start: no host: the title's start button is not there (waits for UI_TitleLobby)");
            return;
        }
        for (int i = 0; i < 600 && NetworkClient.localPlayer == null; i++)
        {
            // A new profile is asked for the player's name first: the offered name is taken.
            Component nameBox = FindElement("UI_MessageBox_InputYesNo");
            if (nameBox != null && nameBox.gameObject.activeSelf) Click("YesButton");
            Tick(1);
        }
        if (NetworkClient.localPlayer != null) Console.WriteLine("start: host up, player " + NetworkClient.localPlayer.name + " at " + NetworkClient.localPlayer.transform.position);
        else Console.WriteLine("start: no player yet (server " + (NetworkServer.active ? "up" : "down") + ")");
    }

    #endregion

    #region Input lines

    // A line for the game's dev command line: opened with its key as the player does, typed, submitted.
    static void TypeCommand(string line)
    {
        Component panel = FindElement("UI_DevCommandlinePanel");
        if (panel == null)
        {
            Console.WriteLine("start: no dev command line (waits for UI_DevCommandlinePanel)");
            return;
        }
        if (!panel.gameObject.activeSelf)
        {
            Tap(actions.FindAction("Player/OpenDevCommandPanel"));
        }
        if (!panel.gameObject.activeSelf)
        {
            Console.WriteLine("start: the dev command line did not open");
            return;
        }
        TMP_InputField field = (TMP_InputField)Get(panel, "command");
        Tick(1);
        field.text = line;
        ExecuteEvents.Execute(field.gameObject, new BaseEventData(EventSystem.current), ExecuteEvents.submitHandler);
        Tick(2);
    }

    static void HostCommand(string[] words)
    {
        switch (words.Length > 0 ? words[0].ToLowerInvariant() : "")
        {
            case "tick":
                Tick(words.Length > 1 ? int.Parse(words[1]) : 1);
                break;
            case "press":
                Tap(FindAction(words[1]));
                break;
            case "hold":
                Hold(FindAction(words[1]), words.Length > 2 ? words[2] : null);
                break;
            case "release":
                FindAction(words[1]).Release();
                Tick(1);
                break;
            case "click":
                if (!Click(string.Join(" ", words.Skip(1)))) Console.WriteLine("start: no active button " + string.Join(" ", words.Skip(1)));
                break;
            case "print":
                Print(words.Length > 1 ? string.Join(" ", words.Skip(1)) : "player");
                break;
            case "quit":
                Application.Quit();
                break;
            default:
                Console.WriteLine("start: host commands: :tick [n], :press <action>, :hold <action> [x,y], :release <action>, :click <button>, :print player|money|scene|<panel>, :quit");
                break;
        }
    }

    static InputAction FindAction(string name) => actions.FindAction(name, true);

    static void Tap(InputAction action)
    {
        action.Press();
        Tick(1);
        action.Release();
        Tick(1);
    }

    static void Hold(InputAction action, string value)
    {
        if (value == null) action.Press();
        else
        {
            float[] v = value.Split(',').Select(s => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            if (v.Length == 1) action.SetValue(v[0]);
            else action.SetValue(new Vector2(v[0], v[1]));
        }
        Tick(1);
    }

    // Clicks the active, interactable button of that name (as the pointer would).
    static bool Click(string name)
    {
        Button button = UnityEngine.Object.FindObjectsOfType<Button>().FirstOrDefault(b => b.name == name && b.IsInteractable());
        if (button == null) return false;
        ExecuteEvents.Execute(button.gameObject, new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left }, ExecuteEvents.pointerClickHandler);
        Tick(1);
        return true;
    }

    static void Print(string what)
    {
        GameObject player = NetworkClient.localPlayer != null ? NetworkClient.localPlayer.gameObject : null;
        Component avatar = player != null && FindType("PlayerAvatar") != null ? player.GetComponent(FindType("PlayerAvatar")) : null;
        switch (what.ToLowerInvariant())
        {
            case "player":
                if (avatar == null)
                {
                    Console.WriteLine("player: none");
                    return;
                }
                Console.WriteLine("player: " + player.name + " at " + player.transform.position + ", scene " + player.scene.name);
                foreach (string member in new[] { "Money", "HP", "MaxHP", "Level", "IsDead" })
                {
                    if (Has(avatar, member)) Console.WriteLine("  " + member + " = " + Get(avatar, member));
                }
                return;
            case "money":
                Console.WriteLine("money: " + (avatar != null ? Get(avatar, "Money") : "no player"));
                return;
            case "scene":
                Console.WriteLine("scene " + SceneManager.GetActiveScene().name + ":");
                foreach (GameObject root in SceneManager.GetActiveScene().GetRootGameObjects()) Console.WriteLine("  " + root.name + (root.activeSelf ? "" : " (inactive)"));
                return;
        }
        Component element = FindElement(what);
        GameObject target = element != null ? element.gameObject : UnityEngine.Object.FindObjectsOfType<Transform>(true).Select(t => t.gameObject).FirstOrDefault(g => g.name == what);
        if (target == null)
        {
            Console.WriteLine("start: nothing called " + what);
            return;
        }
        Console.WriteLine(target.name + (target.activeInHierarchy ? " (open)" : " (closed)") + ":");
        foreach (TMP_Text text in target.GetComponentsInChildren<TMP_Text>()) Console.WriteLine("  " + text.name + ": " + text.text);
        foreach (Text text in target.GetComponentsInChildren<Text>()) Console.WriteLine("  " + text.name + ": " + text.text);
    }

    // A UI element by its type name, as the game finds it (UIManager.GetElement), else any in the scene.
    static Component FindElement(string typeName)
    {
        Type type = FindType(typeName);
        if (type == null || !typeof(Component).IsAssignableFrom(type)) return null;
        Type manager = FindType("UIManager");
        object instance = manager == null ? null : Get(manager, "Instance");
        if (instance is UnityEngine.Object o && o)
        {
            object found = Invoke(manager.GetMethod("GetElement").MakeGenericMethod(type), instance);
            if (found is Component c && c) return c;
        }
        return (Component)UnityEngine.Object.FindObjectOfType(type, true);
    }

    #endregion

    #region Reflection (the game's classes are found by name: the start builds before all of them do)

    const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy;

    static MemberInfo Member(Type type, string name)
    {
        for (Type t = type; t != null; t = t.BaseType)
        {
            MemberInfo m = (MemberInfo)t.GetField(name, Members) ?? t.GetProperty(name, Members);
            if (m != null) return m;
        }
        return null;
    }

    static bool Has(object target, string name) => Member(target as Type ?? target.GetType(), name) != null;

    static object Get(object target, string name)
    {
        Type type = target as Type ?? target.GetType();
        object instance = target is Type ? null : target;
        switch (Member(type, name))
        {
            case FieldInfo f: return f.GetValue(instance);
            case PropertyInfo p: return p.GetValue(instance);
            default: throw new MissingMemberException(type.Name, name);
        }
    }

    static void Set(object target, string name, object value)
    {
        switch (Member(target.GetType(), name))
        {
            case FieldInfo f: f.SetValue(target, value); break;
            case PropertyInfo p: p.SetValue(target, value); break;
            default: throw new MissingMemberException(target.GetType().Name, name);
        }
    }

    static object Call(object target, string method) => Invoke(target.GetType().GetMethod(method, Members, null, Type.EmptyTypes, null), target);

    // Calls as the game would, so its exceptions come out as they are.
    static object Invoke(MethodInfo method, object target, params object[] args)
    {
        try
        {
            return method.Invoke(target, args);
        }
        catch (TargetInvocationException e)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            throw;
        }
    }

    #endregion
}
