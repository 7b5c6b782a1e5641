using System.Linq;
using System.Xml.Linq;
using Miniscript;
using UnityEngine;
using Xunit;

/// <summary>
/// MiniScript as the game runs it: the intrinsics MiniscriptGlobal registers (switches, save, dungeon
/// environment) from the dev command line and MiniscriptUtility, and a scripted prop a floor places on the host
/// (PropSpawnCondition decides whether it is made, PropActivator_MiniScript turns its parts on and off).
/// </summary>
public class ScriptTests : GameTest
{
    const string slot = "SCRIPTTEST";

    [Fact]
    public void ScriptsReadAndSetTheGameState()
    {
        BuildOnlineScene();
        Tick();
        SaveManager.CreateNew(slot);
        SaveManager.CreateNewTMP(slot);
        SaveManager.Current.SetInt("Gold", 42);

        Type("MS setSwitch \"GateOpen\"; setDestinySwitch \"Chapter1Clear\", 1, 0");
        Assert.True(SwitchManager.GetSwitch("GateOpen"));
        Assert.True(SwitchManager.GetDestinySwitch("Chapter1Clear"));

        Interpreter script = MiniscriptUtility.RunScript(
            "opened = getSwitch(\"GateOpen\")\n" +
            "closed = getSwitch(\"Elsewhere\")\n" +
            "destiny = getDestinySwitch(\"Chapter1Clear\")\n" +
            "gold = getSave(\"Gold\", 7)\n" +
            "none = getSave(\"Nothing\", 7)\n" +
            "chapter = getEnv(\"ChapterNum\", 3)");
        Assert.True(script.done);
        Assert.Equal(new[] { 1, 0, 1, 42, 7, 3 },
            new[] { "opened", "closed", "destiny", "gold", "none", "chapter" }.Select(n => script.GetGlobalValue(n).IntValue()));
        Assert.Empty(errors);

        // Once the game's data is torn down, a script no longer reaches the switches.
        UnityEngine.Object.Destroy(UnityEngine.Object.FindObjectOfType<GameDataLoader>().gameObject);
        Tick();
        MiniscriptUtility.RunScript("setSwitch \"Late\"");
        Assert.False(SwitchManager.GetSwitch("Late"));
    }

    // On the host every script sees the dungeon's environment as globals, and setEnv changes it.
    [Fact]
    public void ScriptsShareTheDungeonEnvironmentOnTheHost()
    {
        StartHost();
        MiniscriptUtility.RunScript("setEnv \"GatesOpened\", 2");
        Assert.Equal(2, DungeonManager.Instance.dungeonEnvironment["GatesOpened"]);

        Interpreter script = MiniscriptUtility.RunScript("seen = GatesOpened + getEnv(\"GatesOpened\")");
        Assert.Equal(4, script.GetGlobalValue("seen").IntValue());
    }

    [Fact]
    public void ScriptedPropFollowsTheSwitchOnTheHost()
    {
        StartHost();
        FloorGenerator floor = FloorGenerator.FloorGenerators.First();
        PropEntity gate = PropDatabase.FindPropById("SwitchGate");
        const string condition = "mustSpawn = getSwitch(\"GateBuilt\")";
        var options = new XElement("prop", new XElement("propSpawnConditionMiniscript", condition));

        // The floor places it only once its spawn condition holds.
        Assert.Null(floor.CreateProp(1, gate, Vector3.zero, Vector3.one, options));
        SwitchManager.SetSwitch("GateBuilt", true);
        GameObject made = floor.CreateProp(2, gate, Vector3.zero, Vector3.one, options);
        Assert.NotNull(made);
        Assert.Equal(condition, made.GetComponent<PropSpawnCondition>().propSpawnConditionMiniscript);

        // Its script, run by the server each frame, turns the open and closed parts with the switch.
        GameObject open = made.transform.Find("Open").gameObject, closed = made.transform.Find("Closed").gameObject;
        Tick(2);
        Assert.False(open.activeSelf);
        Assert.True(closed.activeSelf);
        SwitchManager.SetSwitch("GateOpen", true);
        Tick(2);
        Assert.True(made.GetComponent<PropActivator_MiniScript>().NetworkcurrentValue);
        Assert.True(open.activeSelf);
        Assert.False(closed.activeSelf);
        SwitchManager.SetSwitch("GateOpen", false);
        Tick(2);
        Assert.False(open.activeSelf);
        Assert.True(closed.activeSelf);
    }
}
