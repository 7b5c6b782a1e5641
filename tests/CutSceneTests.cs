using System;
using System.Linq;
using UnityEngine;
using Xunit;
using XNode;

public class CutSceneTests : GameTest
{
    /// <summary>
    /// A node of a graph as the graph editor adds it.
    /// </summary>
    static T Add<T>(NodeGraph graph) where T : CutSceneNode
    {
        return graph.AddNode<T>();
    }

    static void Link(CutSceneNode from, CutSceneNode to)
    {
        from.GetOutputPort("to").Connect(to.GetInputPort("from"));
    }

    static CutSceneSetSwitchNode SetSwitch(NodeGraph graph, string name)
    {
        var node = Add<CutSceneSetSwitchNode>(graph);
        node.switchName = name;
        return node;
    }

    static CutSceneWaitForSecondsNode Wait(NodeGraph graph, float seconds)
    {
        var node = Add<CutSceneWaitForSecondsNode>(graph);
        node.waitTime = seconds;
        return node;
    }

    /// <summary>
    /// A scene object playing one graph, as cutscenes sit in the floors.
    /// </summary>
    static CutScenePlayer CutScene(CutSceneGraph graph)
    {
        var go = new GameObject("CutScene");
        var clip = go.AddComponent<CutSceneClip_Basic>();
        clip.graph = graph;
        var player = go.AddComponent<CutScenePlayer>();
        player.clips = new CutSceneClip_Basic[] { clip };
        return player;
    }

    [Fact]
    public void TwoNodeGraphPlaysInOrderWhileThePlayerWaits()
    {
        StartHost();
        var graph = ScriptableObject.CreateInstance<CutSceneGraph>();
        // Listed after the node it follows: the chain starts where nothing leads in.
        var set = SetSwitch(graph, "CutSceneSeen");
        var wait = Wait(graph, 1f);
        Link(wait, set);
        CutScenePlayer cutScene = CutScene(graph);
        int ended = 0;
        cutScene.onEndCutscene += () => ended++;

        cutScene.PlayCutScene();
        Tick(30);

        Assert.True(cutScene.IsPlaying);
        Assert.Same(cutScene, CutScenePlayer.Current);
        Assert.True(PlayerInputController.Instance.BlockAvatarInput);
        Assert.True(CombatManager.Instance.PeaceMode);
        Assert.False(SwitchManager.GetSwitch("CutSceneSeen"));

        Tick(40);

        Assert.True(SwitchManager.GetSwitch("CutSceneSeen"));
        Assert.False(cutScene.IsPlaying);
        Assert.Null(CutScenePlayer.Current);
        Assert.Equal(1, ended);
        Assert.False(PlayerInputController.Instance.BlockAvatarInput);
        Assert.False(CombatManager.Instance.PeaceMode);
    }

    [Fact]
    public void CutScenePlaysOnceAndNotOverAnother()
    {
        StartHost();
        var first = ScriptableObject.CreateInstance<CutSceneGraph>();
        Wait(first, 0.5f);
        var second = ScriptableObject.CreateInstance<CutSceneGraph>();
        SetSwitch(second, "SecondSeen");
        CutScenePlayer a = CutScene(first);
        CutScenePlayer b = CutScene(second);
        int ended = 0;
        a.onEndCutscene += () => ended++;

        a.PlayCutScene();
        b.PlayCutScene();
        Tick(60);

        // The second was refused while the first played, and can play afterwards.
        Assert.False(SwitchManager.GetSwitch("SecondSeen"));
        Assert.True(b.IsPlayable);
        Assert.False(a.IsPlayable);
        b.PlayCutScene();
        Tick(5);
        Assert.True(SwitchManager.GetSwitch("SecondSeen"));

        // A played cutscene does not play again.
        a.PlayCutScene();
        Tick(60);
        Assert.Equal(1, ended);
        Assert.Null(CutScenePlayer.Current);
    }

    [Fact]
    public void SubChainRunsBesideTheMainChainAndTheClipWaitsForIt()
    {
        StartHost();
        var graph = ScriptableObject.CreateInstance<CutSceneGraph>();
        var mainWait = Wait(graph, 0.5f);
        Link(mainWait, SetSwitch(graph, "MainDone"));
        var sub = Add<CutSceneEntryNode_Sub>(graph);
        var subWait = Wait(graph, 1.5f);
        sub.GetOutputPort("to").Connect(subWait.GetInputPort("from"));
        Link(subWait, SetSwitch(graph, "SubDone"));
        CutScenePlayer cutScene = CutScene(graph);

        cutScene.PlayCutScene();
        Tick(60);

        Assert.True(SwitchManager.GetSwitch("MainDone"));
        Assert.False(SwitchManager.GetSwitch("SubDone"));
        Assert.True(cutScene.IsPlaying);

        Tick(45);

        Assert.True(SwitchManager.GetSwitch("SubDone"));
        Assert.False(cutScene.IsPlaying);
    }

    static string SaidBy(Transform speaker) => UnityEngine.Object.FindObjectsByType<UI_SpeechBubble>(FindObjectsSortMode.None)
        .SingleOrDefault(b => b.IsSpawned && b.speaker == speaker)?.Context;

    // The prologue's opening plays once a new run's player steps out of the start (the tests' profiles count it as seen;
    // this one's does not): the letterbox closes in and input stops, the player says its lines, which the interaction
    // key skips, the camera looks at the stair and zooms in, and at the end the player is taken in front of the stair.
    [Fact]
    public void PrologueOpeningPlaysWithSpeechCameraAndLetterboxAndIsSkipped()
    {
        StartHost(() => SwitchManager.SetSwitch("ScenarioCutScenePlayed_PrologueOpening", false));
        UI_EventLetterBox letterBox = UIManager.Instance.GetElement<UI_EventLetterBox>();
        TargetTracker camera = GameCamera.Instance.targetTracker;
        FloorGenerator start = FloorGenerator.FindByGuid(Player.currentFloorGuid);
        Transform stair = start.transform.Find("StairToDungeon");
        void SkipUntil(Func<bool> done)
        {
            for (int i = 0; i < 40 && !done(); i++)
            {
                Press("Interactive");
                Tick(10);
            }
        }
        Tick(30);
        Assert.False(letterBox.IsOpened);

        Actions.FindAction("Player/Move", true).SetValue(new Vector2(0f, 1f));
        TickUntil(() => letterBox.IsOpened, 60);
        Actions.FindAction("Player/Move", true).SetValue(Vector2.zero);
        Assert.True(letterBox.IsOpened);
        Assert.True(PlayerInputController.Instance.BlockAvatarInput);
        TickUntil(() => SaidBy(Player.transform) != null, 60);
        Assert.Equal(Loc._("CutScene_PrologueOpening_Line0"), SaidBy(Player.transform));
        // The line stays until it is skipped.
        Tick(120);
        Assert.Equal(Loc._("CutScene_PrologueOpening_Line0"), SaidBy(Player.transform));

        SkipUntil(() => camera.Target == stair);
        Assert.Same(stair, camera.Target);
        Assert.Equal(4f, camera.ZoomTo);
        SkipUntil(() => SaidBy(Player.transform) == Loc._("CutScene_PrologueOpening_Line1"));
        Assert.Equal(Loc._("CutScene_PrologueOpening_Line1"), SaidBy(Player.transform));
        SkipUntil(() => !letterBox.IsOpened);

        Assert.False(letterBox.IsOpened);
        Assert.False(PlayerInputController.Instance.BlockAvatarInput);
        Assert.Same(Player.transform, camera.Target);
        Vector3 beforeStair = start.FindSpawnPoint("BEFORESTAIR").SpawnPoint;
        TickUntil(() => Player.transform.position == beforeStair, 600);
        Assert.Equal(beforeStair, Player.transform.position);
        Assert.True(SwitchManager.GetSwitch("ScenarioCutScenePlayed_PrologueOpening"));
        Assert.Empty(errors);
    }

    // The prologue's town plays its arrival cutscene when the player walks into its trigger: the player stops and
    // says its line, then it is seen and does not play again (its end, the prologue's, is RunTests').
    [Fact]
    public void TriggerColliderPlaysTheTownsArrivalCutSceneOnce()
    {
        StartHost();
        Type("SKIPPROLOGUE");
        TickUntil(() => Player && FloorGenerator.FindByGuid(Player.currentFloorGuid) && FloorGenerator.FindByGuid(Player.currentFloorGuid).name.StartsWith("TheRabbittownPrologue2")
            && GameCamera.Instance.CurrentSeeingFloor == FloorGenerator.FindByGuid(Player.currentFloorGuid), 600);
        CutScenePlayer arrival = GameCamera.Instance.CurrentSeeingFloor.GetComponentInChildren<CutScenePlayer>();
        Tick(30);
        Assert.True(arrival.IsPlayable);

        Player.ReqSetPosition(arrival.transform.position, true);
        TickUntil(() => arrival.IsPlaying, 30);
        Assert.True(arrival.IsPlaying);
        Assert.True(PlayerInputController.Instance.BlockAvatarInput);
        TickUntil(() => SaidBy(Player.transform) != null, 60);
        Assert.Equal(Loc._("CutScene_RabbittownArrival_Line0"), SaidBy(Player.transform));
        TickUntil(() => SwitchManager.GetSwitch("RabbittownArrivalSeen"), 600);

        Assert.True(SwitchManager.GetSwitch("RabbittownArrivalSeen"));
        Assert.False(arrival.IsPlayable);
        Assert.Empty(errors);
    }
}
