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
}
