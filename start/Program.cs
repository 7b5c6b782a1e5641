// The start: plays the engine's part and boots the game (README.md, "The start").
// Unity would load the first scene and run its objects. Here a scene is the folder data/Scenes/<scene>/: each
// file is one of its root objects (a prefab, made in file-name order), and a folder named after a file holds
// the objects made under that one. The start makes them, answers the title as a player would and presses its
// start button (a host; with "--join <address>" its Join button, a client), then types each line of standard input
// into the game's own dev command line; lines that start with ':' are the host's own (:help lists them). With
// --title it stops at the title and the input lines answer it, until the player exists. Each new line of the game's
// log is written out. GameStart holds the part the tests share.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class Program
{
    static int errors;

    public static int Main(string[] args)
    {
        // The engine loads the game's scripts before the first scene (assets name their types).
        Assembly.Load("Game");
        Application.logMessageReceived += (message, stack, type) =>
        {
            if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert) errors++;
        };
        SceneManager.buildScene += GameStart.BuildScene;
        EngineLoop.EndOfFrame += PrintGameLog;
        GameStart.BuildScene(SceneManager.GetActiveScene());
        bool atTitle = args.Contains("--title");
        int join = Array.IndexOf(args, "--join");
        if (join >= 0 && join + 1 < args.Length) Join(args[join + 1]);
        else if (!atTitle) StartHost();

        string line;
        while (!Application.quitRequested && (line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            try
            {
                if (line.StartsWith(":")) HostCommand(line.Substring(1).Split(' ', StringSplitOptions.RemoveEmptyEntries));
                else GameStart.TypeCommand(line);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            if (atTitle && NetworkClient.localPlayer != null)
            {
                atTitle = false;
                HostUp(true);
            }
        }

        Application.Quit();
        Console.WriteLine("start: quit, " + errors + " error(s) logged");
        return 0;
    }

    static void Tick(int frames) => GameStart.Tick(frames);

    #region Boot

    // The title answered as a player does and its start button pressed (GameStart.PressStart); then the run's
    // first floor is made and the player taken there.
    static void StartHost() => HostUp(GameStart.PressStart());

    static void HostUp(bool pressed)
    {
        PlayerAvatar avatar = pressed ? GameStart.WaitForPlayer() : null;
        if (avatar == null)
        {
            Console.WriteLine("start: no player: " + (pressed ? "server " + (NetworkServer.active ? "up" : "down") : "the title's start button could not be pressed"));
            return;
        }
        Console.WriteLine("start: host up, " + Where(avatar));
    }

    // The player, where it stands and the floor the camera shows.
    static string Where(PlayerAvatar avatar)
    {
        FloorGenerator floor = GameCamera.Instance ? GameCamera.Instance.CurrentSeeingFloor : null;
        return avatar.name + " at " + avatar.transform.position + (floor ? " on " + floor.name : " (no floor yet)");
    }

    // "--join <address>": the title answered, the host's address typed and its Join button pressed (GameStart.PressJoin);
    // then the host (another process, which must tick meanwhile) admits the client and its player arrives on the
    // host's floor.
    static void Join(string address)
    {
        string profile = OptionsBinding.Instance ? OptionsBinding.Instance.Options.GetString("SelectedProfile", SaveManager.defaultSlotName) : SaveManager.defaultSlotName;
        if (!GameStart.PressJoin(address))
        {
            Console.WriteLine("start: could not join " + address + (SaveData.Exists(profile) ? ": the title's Join button could not be pressed"
                : ": Join plays a saved profile and " + profile + " has none (start once without --join first)"));
            return;
        }
        PlayerAvatar avatar = GameStart.WaitForPlayer(true);
        if (avatar == null)
        {
            Console.WriteLine("start: not joined " + address + ": " + (NetworkClient.active ? "no player from the host yet" : "the connection ended"));
            return;
        }
        Console.WriteLine("start: joined " + address + ", " + Where(avatar));
    }

    static UI_HUDLogViewer logViewer;
    static UI_HUDLogViewer.LogLine lastLog;

    // The game's log (the HUD's log viewer): its new lines at the end of each frame. Lines leave it only from the
    // front, so those after the last one written are new.
    static void PrintGameLog()
    {
        UI_HUDLogViewer viewer = UIManager.Instance ? UIManager.Instance.GetElement<UI_HUDLogViewer>() : null;
        if (!viewer) return;
        if (viewer != logViewer) lastLog = null;
        logViewer = viewer;
        List<UI_HUDLogViewer.LogLine> logs = viewer.Logs.ToList();
        for (int i = logs.IndexOf(lastLog) + 1; i < logs.Count; i++) Console.WriteLine("log: " + logs[i].text);
        if (logs.Count > 0) lastLog = logs[logs.Count - 1];
    }

    #endregion

    #region Input lines

    static void HostCommand(string[] words)
    {
        string rest = string.Join(" ", words.Skip(1));
        bool pad = words.Length > 2 && words[words.Length - 1] == "pad";
        switch (words.Length > 0 ? words[0].ToLowerInvariant() : "")
        {
            case "tick":
                Tick(words.Length > 1 ? int.Parse(words[1]) : 1);
                break;
            case "press":
                if (!GameStart.Press(words[1], pad)) Console.WriteLine("start: the gamepad has no binding for " + words[1]);
                break;
            case "hold":
                Hold(GameStart.Actions.FindAction(words[1], true), words.Length > 2 && words[2] != "pad" ? words[2] : null, pad);
                break;
            case "release":
                Release(GameStart.Actions.FindAction(words[1], true));
                break;
            case "click":
                if (!GameStart.Click(GameStart.FindElement(rest))) Console.WriteLine("start: no " + rest + " to press");
                break;
            case "drag":
                if (!GameStart.Drag(GameStart.FindElement(words[1]), GameStart.FindElement(words[2]))) Console.WriteLine("start: can't drag " + rest);
                break;
            case "select":
                if (!GameStart.Select(GameStart.FindElement(rest))) Console.WriteLine("start: no " + rest + " to select");
                break;
            case "type":
                if (!GameStart.Type(rest)) Console.WriteLine("start: no input field has the focus");
                break;
            case "print":
                Print(rest.Length > 0 ? rest : "player");
                break;
            case "closekeyboard":
                // The player closes Steam's floating keyboard (on a Deck or in Big Picture).
                HeathenEngineering.SteamworksIntegration.API.Utilities.Client.DismissVirtualKeyboard();
                Tick(2);
                break;
            case "quit":
                Application.Quit();
                break;
            default:
                Console.WriteLine("start: host lines: :tick [frames], :press <action> [pad], :hold <action> [x[,y]] [pad], :release <action>, " +
                    ":click <element>, :drag <element> <element>, :select <element>, :type <text>, :closekeyboard, " +
                    ":print player|money|ui|scene|scheme|<object or UI element>, :quit; an element is Name, Name[n], Name[x,y] or Name[text], each may start with Panel/; actions: " +
                    string.Join(" ", GameStart.Actions.actionMaps.SelectMany(m => m.actions).Select(a => a.ToString())));
                break;
        }
    }

    // Holds a button, or sets a value action (a stick direction "x,y", a float) until released, when it goes
    // back to its default; from the keyboard and mouse, or the gamepad, on the action's bound control.
    static void Hold(InputAction action, string value, bool pad)
    {
        float[] v = value?.Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
        InputControl control = GameStart.ControlOf(action, pad);
        if (control == null)
        {
            Console.WriteLine("start: the gamepad has no binding for " + action);
            return;
        }
        if (v == null || v.Length == 1)
        {
            GameStart.Drive(action, control, v == null ? 1f : v[0]);
            releases[action] = () => GameStart.Drive(action, control, 0f);
        }
        else
        {
            GameStart.Drive(action, control, new Vector2(v[0], v[1]));
            releases[action] = () => GameStart.Drive(action, control, Vector2.zero);
        }
        Tick(1);
    }

    static readonly Dictionary<InputAction, Action> releases = new Dictionary<InputAction, Action>();

    // Lets go of what :hold holds; an action not held has nothing to let go of.
    static void Release(InputAction action)
    {
        if (releases.Remove(action, out Action release)) release();
        Tick(1);
    }

    static void Print(string what)
    {
        PlayerAvatar avatar = NetworkClient.localPlayer ? NetworkClient.localPlayer.GetComponent<PlayerAvatar>() : null;
        switch (what.ToLowerInvariant())
        {
            case "player":
                if (!avatar) Console.WriteLine("player: none");
                else Console.WriteLine("player: " + avatar.name + " at " + avatar.transform.position + ", hp " + avatar.hp + "/" + avatar.MaxHp +
                    ", mp " + avatar.mp + ", money " + avatar.Money +
                    (avatar.TryGetComponent(out LevelController level) ? ", level " + level.currentLevel + ", exp " + level.currentExp : "") + (avatar.IsDead ? ", dead" : "") +
                    (GameCamera.Instance && GameCamera.Instance.CurrentSeeingFloor ? ", on " + GameCamera.Instance.CurrentSeeingFloor.name : ""));
                // the others who joined, with what their own profiles gave them
                foreach (PlayerSpawner other in PlayerSpawner.MultiplayerList)
                {
                    PlayerAvatar o = other ? other.PlayerAvatar : null;
                    if (!o || o == avatar) continue;
                    FloorGenerator floor = FloorGenerator.FloorGenerators.FirstOrDefault(f => f && f.guid == o.currentFloorGuid);
                    Console.WriteLine("other player: " + o.Name + " at " + o.transform.position + ", hp " + o.hp + "/" + o.MaxHp +
                        ", costume " + o.currentCostume + ", weapon " + (o.TryGetComponent(out WeaponControllerSimple weapon) && weapon.currentWeapon != null ? weapon.currentWeapon.entityId.ToString() : "none") +
                        (floor ? ", on " + floor.name : ""));
                }
                return;
            case "money":
                Console.WriteLine("money: " + (avatar ? avatar.Money.ToString() : "no player"));
                return;
            case "ui":
                Console.WriteLine("ui: " + string.Join(" | ", UIManager.Instance.AllControlStack.Select(g => string.Join(", ", g.Select(c => c.name)))) +
                    (UIManager.Instance.CurrentControlStack == null ? "(no panel holds control)" : ""));
                return;
            case "scheme":
                Console.WriteLine("scheme: " + (ControlsChangeHandler.Current ? ControlsChangeHandler.Current.CurrentControlScheme : "none"));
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
        // An object of the world shows where it stands (and a unit its HP).
        Console.WriteLine(target.name + (target.activeInHierarchy ? " (shown)" : " (hidden)") +
            (target.GetComponent<RectTransform>() ? "" : " at " + target.transform.position) +
            (target.GetComponent<UnitAvatar>() is UnitAvatar unit && unit ? ", hp " + unit.hp + "/" + unit.MaxHp : "") + ":");
        foreach (TMP_Text text in target.GetComponentsInChildren<TMP_Text>()) Console.WriteLine("  " + text.name + ": " + text.text);
        foreach (Text text in target.GetComponentsInChildren<Text>()) Console.WriteLine("  " + text.name + ": " + text.text);
    }

    #endregion
}
