using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// The HUD as the scene holds it: the player's HP bar, the system message and the game log, the attack
/// warnings AOEWarningFactory takes from the UI pool, and speech bubbles.
/// </summary>
public class HudTests : GameTest
{
    [Fact]
    public void HudFollowsTheHostsPlayer()
    {
        PlayerAvatar player = StartHost();
        // the join line in the game log
        UI_HUDLogViewer log = UIManager.Instance.GetElement<UI_HUDLogViewer>();
        Assert.Contains(Lines(log), l => l.text == "Tester joined the game." && l.color == Color.yellow);

        // the HP bar
        UI_HPBar bar = UIManager.Instance.GetElement<UI_PlayerHP>().hpBar;
        Tick();
        float max = player.MaxHp;
        Assert.True(max > 1 && player.hp == max);
        Assert.Equal(1f, bar.valueImage.fillAmount, 3);
        Assert.Equal($"{max}/{max}", bar.valueText.text);

        // a hit as the dev command line's DAMAGE gives it (1 point to player 0)
        Type("DAMAGE 0");
        Assert.Equal(max - 1, player.hp);
        Assert.Equal((max - 1) / max, bar.valueImage.fillAmount, 3);
        Assert.Equal($"{max - 1}/{max}", bar.valueText.text);

        // the hit's number floats up on the world UI, then fades and goes
        UI_DamageParticle number = UnityEngine.Object.FindObjectsOfType<UI_DamageParticle>().Single();
        TMPro.TextMeshProUGUI numberText = number.GetComponent<TMPro.TextMeshProUGUI>();
        Assert.Same(Root("WorldRoot").transform, number.transform.parent);
        Assert.Equal("1", numberText.text);
        float y = number.transform.position.y;
        Tick(10);
        Assert.True(number.transform.position.y > y);
        Assert.Equal(Color.red, numberText.color with { a = 1 });
        Tick(120);
        Assert.False(number.IsSpawned);
        Assert.Empty(errors);
    }

    [Fact]
    public void SystemMessageShowsTheLineThenFadesAndClosesAndIsLogged()
    {
        BuildOnlineScene();
        Tick();
        UI_SystemMessage message = UIManager.Instance.GetElement<UI_SystemMessage>();
        UI_HUDLogViewer log = UIManager.Instance.GetElement<UI_HUDLogViewer>();

        message.Open("The door is locked.", 1f);
        Assert.True(message.IsOpened);
        Assert.Equal("The door is locked.", message.messageText.text);
        Assert.Equal(0f, message.canvasGroup.alpha);
        Tick(10);
        Assert.Equal(1f, message.canvasGroup.alpha);
        // it went into the game log as well, in white
        TMPro.TextMeshProUGUI line = Lines(log).Single();
        Assert.Equal("The door is locked.", line.text);
        Assert.True(line.gameObject.activeSelf);
        Assert.Equal(Color.white, line.color);

        // a new line replaces the shown one and restarts its time; this one stays out of the log
        Tick(40);
        message.Open("Not now.", 1f, false);
        Assert.Equal("Not now.", message.messageText.text);
        Tick(50);
        Assert.True(message.IsOpened);
        Assert.Equal(1f, message.canvasGroup.alpha);
        Assert.Single(Lines(log));
        // after its time it fades out and closes
        Tick(15);
        Assert.True(message.IsOpened && message.canvasGroup.alpha < 1f);
        Tick(20);
        Assert.False(message.IsOpened);
        Assert.Empty(errors);
    }

    [Fact]
    public void GameLogShowsWhatTheGameWritesAndFades()
    {
        BuildOnlineScene();
        Tick();
        UI_HUDLogViewer log = UIManager.Instance.GetElement<UI_HUDLogViewer>();

        // the dev command line writes its usage (yellow) and its errors (red) to the game log
        Type("WARNINGTEST circle");
        Type("WARNINGTEST hexagon 3");
        TMPro.TextMeshProUGUI[] lines = Lines(log);
        Assert.Equal(2, lines.Length);
        Assert.StartsWith("사용법: WARNINGTEST", lines[0].text);
        Assert.Equal(Color.yellow, lines[0].color);
        Assert.Equal("알 수 없는 형태: hexagon", lines[1].text);
        Assert.Equal(Color.red, lines[1].color);

        // lines fade out after their time, and all show again while the log is opened (chat)
        Tick((int)((log.logShowTime + log.logFadeTime) * 60) + 2);
        Assert.All(Lines(log), l => Assert.Equal(0f, l.color.a));
        log.SetTransparency(false);
        Tick();
        Assert.All(Lines(log), l => Assert.Equal(1f, l.color.a));
        Assert.Equal(1f, log.backgroundGroup.alpha);

        // only the last maxLogCount lines are kept
        for (int i = 0; i < log.maxLogCount + 5; i++)
        {
            GameLogWriter.Instance.WriteLog("line " + i);
        }
        Tick();
        Assert.Equal(log.maxLogCount, Lines(log).Length);
        Assert.Equal("line 5", Lines(log)[0].text);
        Assert.Empty(errors);
    }

    [Fact]
    public void AOEWarningShowsOnTheGroundAndEnds()
    {
        BuildOnlineScene();
        Tick();
        Vector3 at = new Vector3(4, 2, 0);
        UI_AOEWarning_Rectangle warning = AOEWarningFactory.CreateAoe_Rectangle(Vector3.zero, at, AOEWarningFactory.HostileWarningColor, new Vector2(2, 1), 0.5f);

        Assert.True(warning.IsSpawned);
        Assert.Same(Root("GroundWorldRoot").transform, warning.transform.parent);
        Assert.Equal(at, warning.transform.position);
        Assert.Equal(new Vector2(32, 16), warning.areaImage.rectTransform.sizeDelta);
        Assert.Equal(AOEWarningFactory.HostileWarningColor, warning.areaImage.color);

        // it stays for its time, then goes back to the pool
        Tick(27);
        Assert.True(warning.IsSpawned);
        Tick(5);
        Assert.False(warning.IsSpawned);

        // the pool hands the same one out again, with its time restarted; turned, the area turns with it
        UI_AOEWarning_Rectangle again = AOEWarningFactory.CreateAoe_Rectangle(at, at, 90f, Color.yellow, new Vector2(2, 1), 0.5f);
        Assert.Same(warning, again);
        Assert.True(again.IsSpawned);
        Assert.Equal(90f, again.transform.eulerAngles.z, 3);
        // ended early by its owner
        again.forceEnd();
        Tick();
        Assert.False(again.IsSpawned);

        // a shape's warning (no pooled prefab of it) is made on the ground and destroyed when it ends
        UI_AOEWarning_Procedural pacman = (UI_AOEWarning_Procedural)AOEWarningFactory.CreateAoe_Procedural(new Pacman(8f, 0f, 90f), at, AOEWarningFactory.HostileWarningColor, 1, 0.5f);
        Assert.Same(Root("GroundWorldRoot").transform, pacman.transform.parent);
        Assert.Equal(new Vector2(256, 256), pacman.areaImage.rectTransform.sizeDelta);
        Tick(27);
        Assert.True(pacman && pacman.IsSpawned);
        Tick(6);
        Assert.False(pacman);
        Assert.Empty(errors);
    }

    // Every pooled UI prefab of data/UIPool is pooled by UIManager on its root, spawns there, runs and goes back.
    [Fact]
    public void EveryPooledUIElementSpawnsOnItsRootAndGoesBack()
    {
        BuildOnlineScene();
        Tick();
        string[] prefabs = System.IO.Directory.GetFiles(System.IO.Path.Combine(Application.dataPath, UIManager.Instance.poolableResourcePath), "*.json")
            .Select(System.IO.Path.GetFileNameWithoutExtension).ToArray();
        Assert.Equal(prefabs.OrderBy(n => n), UIManager.Pool.pooledGameObjects.Keys.Select(t => t.Name).OrderBy(n => n));
        foreach (System.Type type in UIManager.Pool.pooledGameObjects.Keys)
        {
            UI_ObjectPoolable element = (UI_ObjectPoolable)typeof(UIObjectPoolingFactory).GetMethod("Spawn").MakeGenericMethod(type).Invoke(UIManager.Pool, new object[] { new Vector3(1, 2, 0) });
            Assert.True(element.IsSpawned, type.Name);
            Assert.Same(UIManager.Instance.GetRootFromType(element.GetParent()).transform, element.transform.parent);
            Tick(3);
            element.Despawn();
            Assert.False(element.IsSpawned, type.Name);
            Assert.True(errors.Count == 0, type.Name + ": " + string.Join(", ", errors));
        }
    }

    [Fact]
    public void CircleWarningPlaysItsSizeAndEndsThroughItsAnimation()
    {
        BuildOnlineScene();
        Tick();
        Vector3 at = new Vector3(-3, 1, 0);
        UI_AOEWarning_Circle circle = (UI_AOEWarning_Circle)AOEWarningFactory.CreateAoe_Circle(Vector3.zero, at, AOEWarningFactory.HostileWarningColor, 2f, 0.5f);
        Assert.True(circle.IsSpawned);
        Assert.Equal(at, circle.transform.position);
        Assert.Equal(new Vector2(64, 64), circle.areaImage.rectTransform.sizeDelta);
        Tick(2);
        Assert.Equal("IDLE32", circle.animator.CurrentStateName);

        // after its time the end animation plays, and its last frame takes the warning away
        Tick(28);
        Assert.Equal("END32", circle.animator.CurrentStateName);
        Assert.True(circle.IsSpawned);
        Tick(10);
        Assert.False(circle.IsSpawned);

        // the pooled one starts over from IDLE with the size it is given
        UI_AOEWarning_Circle small = (UI_AOEWarning_Circle)AOEWarningFactory.CreateAoe_Circle(at, at, Color.yellow, 1f, 0.2f);
        Assert.Equal("IDLE", small.animator.CurrentStateName);
        Assert.Equal(new Vector2(48, 48), small.areaImage.rectTransform.sizeDelta);
        Tick(2);
        Assert.Equal("IDLE24", small.animator.CurrentStateName);
        Tick(24);
        Assert.False(small.IsSpawned);
        Assert.Empty(errors);
    }

    [Fact]
    public void SpeechBubbleTypesOutFollowsItsSpeakerAndGoes()
    {
        BuildOnlineScene();
        Tick();
        Transform speaker = new GameObject("Speaker").transform;
        speaker.position = new Vector3(3, 4, 0);

        UI_SpeechBubble bubble = UnitAvatar.CreateSpeechBubble(ESpeechBubbleType.Normal, speaker, 1f, "Bob", "Hello there", true, 0.5f);
        Assert.True(bubble.IsSpawned);
        Assert.Same(Root("WorldRoot").transform, bubble.transform.parent);
        Assert.Equal("Bob", bubble.nameText.text);
        Assert.True(bubble.nameRoot.activeSelf && bubble.pointObject.activeSelf);
        Assert.Equal("Hello there", bubble.speechText.text);
        Assert.Equal(0, bubble.speechText.maxVisibleCharacters);

        // the text types out (30 letters a second) while the bubble follows its speaker
        Tick(10);
        Assert.Equal(new Vector3(3, 5, 0), bubble.transform.position);
        Assert.Equal(5, bubble.speechText.maxVisibleCharacters);
        speaker.position = new Vector3(-2, 0, 0);
        Tick();
        Assert.Equal(new Vector3(-2, 1, 0), bubble.transform.position);
        Assert.False(bubble.IsEOS);
        Tick(12);
        Assert.True(bubble.IsEOS);
        Assert.True(bubble.speechText.maxVisibleCharacters >= "Hello there".Length);

        // it goes its time after the text is out
        Tick(25);
        Assert.True(bubble.IsSpawned);
        Tick(10);
        Assert.False(bubble.IsSpawned);

        // without a name; a skip shows the text at once; a time of 0 stays until despawned
        UI_SpeechBubble quiet = UnitAvatar.CreateSpeechBubbleCustomPosition(Vector3.zero, ESpeechBubbleType.Normal, 1f, "Bob", "...", false, 0f, false);
        Assert.False(quiet.nameRoot.activeSelf || quiet.pointObject.activeSelf);
        quiet.Skip();
        Assert.True(quiet.IsEOS);
        Tick(120);
        Assert.True(quiet.IsSpawned);
        quiet.Despawn();
        Assert.False(quiet.IsSpawned);
        Assert.Empty(errors);
    }

    static UIRoot Root(string name) => UIManager.Instance.roots.Single(r => r && r.name == name);

    // The lines the game log shows.
    static TMPro.TextMeshProUGUI[] Lines(UI_HUDLogViewer log) => log.logContent.GetComponentsInChildren<TMPro.TextMeshProUGUI>();
}
