using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Sprite animation on the engine loop: an Animator2D plays an AnimationSet's frames, moves between states by the
/// transitions its owner sets and calls the owner's [AnimatorEvent] methods from frames; a SpriteFx from its pool
/// plays once and goes back.
/// </summary>
public class AnimationTests : GameTest
{
    // The spear charge indicator's states, 0.1 s a frame (6 loop frames at 60 fps); the last SHOOT frame
    // destroys it through its frame event.
    static AnimationSet SpearSet()
    {
        AnimationSet set = ScriptableObject.CreateInstance<AnimationSet>();
        set.sprites = new List<AnimationSet.StateInfo>
        {
            State("IDLE", false, "I0", "I1"),
            State("LOOP", true, "L0", "L1"),
            State("LIGHTUP", false, "U0"),
            State("LIGHTUP_LOOP", true, "V0", "V1"),
            State("SHOOT", false, "S0", "S1"),
            State("DISABLE", false, "D0"),
        };
        set.sprites[4].timeline[1].eventName = nameof(QQBossSpearProgress.DestroySelf);
        return set;
    }

    static AnimationSet.StateInfo State(string name, bool loop, params string[] frames) => new AnimationSet.StateInfo
    {
        state = name,
        loop = loop,
        timeline = frames.Select(f => new AnimationSet.FrameInfo { sprite = Sprite.Create(null, new Rect(0, 0, 16, 16), Vector2.zero), duration = 0.1f }).Select((f, i) => { f.sprite.name = frames[i]; return f; }).ToList(),
    };

    public static IEnumerable<object[]> AnimatorKinds() => new[]
    {
        new object[] { typeof(Animator2D_SpriteRenderer) },
        new object[] { typeof(Animator2D_MultipleSpriteRenderer) },
        new object[] { typeof(Animator2D_UI) },
        new object[] { typeof(Animator2D_MultipleUI) },
    };

    // What the object shows: its SpriteRenderer's or Image's sprite.
    static string Shown(GameObject go) => (go.GetComponent<SpriteRenderer>() ? go.GetComponent<SpriteRenderer>().sprite : go.GetComponent<Image>().sprite)?.name;

    [Theory]
    [MemberData(nameof(AnimatorKinds))]
    public void AnimatorStepsThroughFramesAndTransitionsAndFiresFrameEvents(Type kind)
    {
        GameObject go = new GameObject("SpearProgress");
        go.SetActive(false);
        if (kind.Name.EndsWith("UI")) go.AddComponent<Image>();
        else go.AddComponent<SpriteRenderer>();
        Animator2D_Basic animator = (Animator2D_Basic)go.AddComponent(kind);
        animator.currentSet = SpearSet();
        QQBossSpearProgress spear = go.AddComponent<QQBossSpearProgress>();
        spear.animator2D = animator;
        go.SetActive(true);

        // IDLE plays once, then LOOP loops
        Assert.Equal("I0", Shown(go));
        List<string> seen = new List<string>();
        for (int i = 0; i < 33; i++)
        {
            Tick();
            if (seen.LastOrDefault() != Shown(go)) seen.Add(Shown(go));
        }
        Assert.Equal(new[] { "I0", "I1", "L0", "L1", "L0", "L1" }, seen);
        Assert.Equal("LOOP", animator.CurrentStateName);

        // a trigger leaves the loop at once; LIGHTUP runs into its own loop
        spear.LightUp();
        Tick();
        Assert.Equal("LIGHTUP", animator.CurrentStateName);
        Assert.Equal("U0", Shown(go));
        Tick(7);
        Assert.Equal("LIGHTUP_LOOP", animator.CurrentStateName);
        Assert.Equal("V0", Shown(go));

        // SHOOT's last frame calls DestroySelf as it shows
        spear.Shoot();
        Tick();
        Assert.Equal("SHOOT", animator.CurrentStateName);
        Tick(3);
        Assert.Equal("S0", Shown(go));
        Tick(4);
        Assert.False(go);
        Assert.Empty(errors);
    }

    [Fact]
    public void AnimatorSpeedTimeScaleAndExit()
    {
        GameObject go = new GameObject("Fx");
        go.SetActive(false);
        go.AddComponent<SpriteRenderer>();
        Animator2D_SpriteRenderer animator = go.AddComponent<Animator2D_SpriteRenderer>();
        animator.currentSet = SpearSet();
        go.SetActive(true);
        int exits = 0;
        animator.onExit += () => exits++;
        float speed = 2f;
        animator.SetAnimationSpeed("IDLE", () => speed);
        animator.SetTransition(new List<FSMTransitionMetadata> { new FSMTransitionMetadata("IDLE", "EXIT", new FSMTransitionCriteria(() => true), true) });

        // at twice the speed a 0.1 s frame lasts 3 frames
        Tick(3);
        Assert.Equal("I1", go.GetComponent<SpriteRenderer>().sprite.name);
        // the game's time scale holds a scaled animator
        Time.timeScale = 0f;
        Tick(30);
        Assert.Equal("I1", go.GetComponent<SpriteRenderer>().sprite.name);
        Time.timeScale = 1f;
        Tick(3);
        Assert.Equal("EXIT", animator.CurrentStateName);
        Assert.Equal(1, exits);
        Tick(10);
        Assert.Equal(1, exits);

        // the entry state plays again after EXIT
        animator.SetEntryState();
        Assert.Equal("I0", go.GetComponent<SpriteRenderer>().sprite.name);
        Tick(6);
        Assert.Equal(2, exits);
        Assert.Empty(errors);
    }

    [Fact]
    public void SpriteFxFromItsPoolPlaysOnceAndGoesBack()
    {
        BuildScene();
        Tick();
        Vector3 at = new Vector3(2, 3, 0);
        SpriteFx fx = SpriteFx.Pool.Spawn("CommonHitFx", at);
        SpriteRenderer body = fx.animator2D.GetComponent<SpriteRenderer>();

        Assert.True(fx.IsSpawned && fx.gameObject.activeSelf);
        Assert.Equal(at, fx.transform.position);
        Assert.Equal("CommonHit_0", body.sprite.name);
        fx.SetScale(new Vector3(2, 2, 1));
        fx.SetColor(Color.red);
        Tick(4);
        Assert.Equal("CommonHit_1", body.sprite.name);
        Tick(6);
        Assert.Equal("CommonHit_3", body.sprite.name);
        Assert.True(fx.IsSpawned);
        // after its last frame it exits and goes back, its scale and colour as the prefab's
        Tick(3);
        Assert.False(fx.IsSpawned || fx.gameObject.activeSelf);
        Assert.Equal(Vector3.one, fx.animator2D.transform.localScale);
        Assert.Equal(Color.white, body.color);

        // the pool hands out its free ones, each from its first frame; at twice the speed it is over in half the time
        List<SpriteFx> pool = SpriteFx.Pool.pooledGameObjects.Single(p => p.Key.name == "CommonHitFx").Value;
        SpriteFx again = SpriteFx.Pool.Spawn("CommonHitFx", Vector3.zero);
        Assert.Contains(again, pool);
        Assert.Equal("CommonHit_0", again.animator2D.GetComponent<SpriteRenderer>().sprite.name);
        again.animationSpeed = 2f;
        Tick(8);
        Assert.False(again.IsSpawned);
        Assert.Equal(2, pool.Count);
        // an unknown name spawns nothing
        Assert.Null(SpriteFx.Pool.Spawn("NoSuchFx", Vector3.zero));
        Assert.Empty(errors);
    }
}
