using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Xunit;

// The engine's state is static: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test starts from an empty engine and an empty save folder and leaves them so; errors the game logs are
/// collected. The scene and the host are made by the start's own code (GameStart): the first scene's objects as
/// Unity loads a scene, and a host started from the title as a player starts it.
/// </summary>
public abstract class GameTest : IDisposable
{
    protected readonly List<string> errors = new List<string>();

    /// <summary>The name a new profile is given on the title.</summary>
    protected const string PlayerName = "Tester";

    /// <summary>The seed of a new profile's run, so every test plays the same run.</summary>
    protected const int RunSeed = 1234;

    // Each scene the game loads is made as the start makes it (the run's online scene, the title again).
    static GameTest()
    {
        SceneManager.buildScene += GameStart.BuildScene;
    }

    protected GameTest()
    {
        EngineLoop.Reset();
        // The engine's random numbers start from the same seed too, so a test plays the same way whatever ran before.
        UnityEngine.Random.InitState(RunSeed);
        // So the boss clears that a test's run applies (their ids come from those numbers) are new to it, as to a new
        // process.
        ((HashSet<int>)typeof(BossSpawner).GetField("clientAppliedClearRandomIDs",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null)).Clear();
        // A title transition cut short by the last test's reset leaves no wait for a connection behind, as in a
        // new process.
        SteamInvitation.waitForExternalConnect = false;
        SaveManager.Release();
        SaveFolder.Clear();
        Application.logMessageReceived += OnLog;
    }

    public virtual void Dispose()
    {
        Application.logMessageReceived -= OnLog;
        // A save still writing finishes first, or the next test would find it pending forever; so does a
        // save that a panel closing at the reset starts.
        SettleSaves();
        EngineLoop.Reset();
        if (SaveManager.IsSaving != SaveManager.ESaveState.None)
        {
            SettleSaves();
            EngineLoop.Reset();
        }
        // The test's profile, run and options go, so the next test starts as a first start does.
        SaveManager.Release();
        SaveFolder.Clear();
    }

    static void SettleSaves()
    {
        for (int i = 0; i < 600 && SaveManager.IsSaving != SaveManager.ESaveState.None; i++)
        {
            SaveManagerRunner.EnsureRunning();
            System.Threading.Thread.Sleep(1);
            Tick();
        }
    }

    void OnLog(string condition, string stackTrace, LogType type)
    {
        if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert)
        {
            errors.Add(condition);
        }
    }

    protected static void Tick(int frames = 1)
    {
        EngineLoop.Tick(frames, 1f / 60f);
    }

    protected static void TickUntil(Func<bool> done, int maxFrames)
    {
        for (int i = 0; i < maxFrames && !done(); i++)
        {
            Tick();
        }
    }

    /// <summary>
    /// The first scene's objects (data/Scenes/Title), made as the start makes them: all of them first, then they
    /// wake in the scene's order.
    /// </summary>
    protected static void BuildScene()
    {
        GameStart.BuildScene(SceneManager.GetActiveScene());
    }

    /// <summary>
    /// The first scene, then the run's own scene (the network manager's online scene: the run's panels, HUD and
    /// world roots) loaded as the game loads it when a host starts, without a host.
    /// </summary>
    protected static void BuildOnlineScene()
    {
        BuildScene();
        SceneManager.LoadScene(Resources.Load<NetworkManager>("Prefabs/NetworkManager").onlineScene);
        Tick();
    }

    /// <summary>
    /// The first scene, then the host as a player starts it: the title answered and its start button pressed, a
    /// new profile named <see cref="PlayerName"/> whose run has the seed <see cref="RunSeed"/> (newProfile sees the
    /// fresh profile and run before the host starts); ticks until the host's player has arrived on the run's first floor. Without the player (units
    /// tested on their own) the network manager spawns none, and it ticks until the run is loaded.
    /// </summary>
    protected static PlayerAvatar StartHost(Action newProfile = null, bool withPlayer = true)
    {
        BuildScene();
        if (!withPlayer)
        {
            // The network manager that NetworkManagerSelector makes at its Start spawns no player.
            Tick();
            NetworkManager.singleton.autoCreatePlayer = false;
        }
        Action profile = () =>
        {
            SaveManager.CurrentRun.SetInt("Seed", RunSeed);
            // The prologue's opening cutscene, which holds the player who steps out of the start, counts as seen
            // (CutSceneTests plays it).
            SwitchManager.SetSwitch("ScenarioCutScenePlayed_PrologueOpening", true);
            newProfile?.Invoke();
        };
        Assert.True(GameStart.PressStart(PlayerName, profile), "the title's start button could not be pressed");
        if (!withPlayer)
        {
            TickUntil(() => DungeonManager.Instance && DungeonManager.Instance.Race, 600);
            Assert.True(DungeonManager.Instance && DungeonManager.Instance.Race, "no run");
            return null;
        }
        PlayerAvatar player = GameStart.WaitForPlayer();
        Assert.True(player && !string.IsNullOrEmpty(player.currentFloorGuid), "no player arrived");
        return player;
    }

    /// <summary>The host's own player.</summary>
    protected static PlayerAvatar Player => NetworkClient.localPlayer ? NetworkClient.localPlayer.GetComponent<PlayerAvatar>() : null;

    /// <summary>The project's input actions, which the scene's objects hold.</summary>
    protected static InputActionAsset Actions => GameStart.Actions;

    /// <summary>Taps an action ("Map/Action", or an action's name) as its key would.</summary>
    protected static void Press(string action)
    {
        GameStart.Press(action);
    }

    /// <summary>A line typed into the game's dev command line and submitted, as the start types it.</summary>
    protected static void Type(string line)
    {
        GameStart.TypeCommand(line);
    }
}

static class SaveFolder
{
    static string folder;

    // Every test's saves and Steam Cloud files go to a temporary folder (the engine reads GAME_SAVE_DIR once),
    // removed when the tests end.
    [ModuleInitializer]
    internal static void Initialize()
    {
        // A test's host listens on any free port, never on the one a game on this machine uses.
        Environment.SetEnvironmentVariable("GAME_PORT", "0");
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("GAME_SAVE_DIR")))
        {
            return;
        }
        folder = Path.Combine(Path.GetTempPath(), "game-tests-" + Environment.ProcessId);
        Environment.SetEnvironmentVariable("GAME_SAVE_DIR", folder);
        AppDomain.CurrentDomain.ProcessExit += (sender, args) =>
        {
            try
            {
                Directory.Delete(folder, true);
            }
            catch (IOException)
            {
            }
        };
    }

    // Empties the temporary folder (a folder given through GAME_SAVE_DIR is left as it is).
    internal static void Clear()
    {
        if (folder == null || !Directory.Exists(folder))
        {
            return;
        }
        foreach (string file in Directory.GetFiles(folder))
        {
            File.Delete(file);
        }
        foreach (string sub in Directory.GetDirectories(folder))
        {
            Directory.Delete(sub, true);
        }
    }
}
