using Mirror;
using UnityEngine;
using Xunit;

/// <summary>
/// Traps placed on a floor as the floor generators place props (FloorGenerator.CreateProp).
/// </summary>
public class TrapTests : GameTest
{
    internal static T Place<T>(string propId, Vector3 offset, out Vector3 at) where T : Component
    {
        FloorGenerator start = DungeonTests.FloorOf("Prologue_Start");
        at = start.transform.position + offset;
        return start.CreateProp(5, PropDatabase.FindPropById(propId), at, Vector3.one).GetComponent<T>();
    }

    static UnitAvatar RootedSlime(Vector3 at)
    {
        UnitAvatar slime = AvatarSpawnDatabase.Find("Slime").Spawn(0, at, null);
        NetworkServer.Spawn(slime.gameObject);
        slime.CanMove = false;
        return slime;
    }

    [Fact]
    public void BearTrapSnapsOnTheFirstUnitAndStaysShut()
    {
        StartHost();
        Place<Trap_Bear>("Trap_Bear", new Vector3(5f, 0f), out Vector3 at);
        Tick(30);
        UnitAvatar slime = RootedSlime(at);

        Tick(30);
        Assert.True(slime.IsDead);

        // Shut, it catches no one else.
        float hp = Player.hp;
        Player.ReqSetPosition(at, true);
        Tick(60);
        Assert.Equal(hp, Player.hp);
        Assert.Empty(errors);
    }

    [Fact]
    public void BearTrapSpawnedFromTheDevCommandLineIsOnTheNetwork()
    {
        StartHost();
        Type("PROPSPAWN Trap_Bear");
        Tick(2);
        Assert.NotEqual(0u, Object.FindObjectOfType<Trap_Bear>().GetComponent<NetworkIdentity>().netId);
        Assert.Empty(errors);
    }

    [Fact]
    public void DragoHeadFiresItsBurstsOnlyWhileAvailable()
    {
        StartHost();
        Trap_Drago drago = Place<Trap_Drago>("Trap_Drago", new Vector3(5f, 0f), out Vector3 at);
        drago.fireAngle = 0f;
        Player.ReqSetPosition(at + new Vector3(3f, 0f), true);
        float hp = Player.hp;
        Tick(180);
        Assert.Equal(hp, Player.hp);

        // A battle makes it available: after its 2 s wait it fires three fire bolts down its angle.
        drago.SetAvailable(true);
        Tick(119);
        Assert.Equal(hp, Player.hp);
        Tick(60);
        Assert.Equal(hp - 30f, Player.hp);
        Assert.Empty(errors);
    }

    [Fact]
    public void FireTrapBurnsWhoStandsOnItWhileAvailable()
    {
        StartHost();
        Trap_Fire fire = Place<Trap_Fire>("Trap_Fire", new Vector3(5f, 0f), out Vector3 at);
        Player.ReqSetPosition(at, true);
        float hp = Player.hp;
        Tick(180);
        Assert.Equal(hp, Player.hp);

        fire.SetAvailable(true);
        // Stepped on, it lights 0.8 s later (0.2 s check, 0.6 s delay) and, 0.3 s on, burns twice in its 1 s
        // (every 0.5 s), then dies down.
        Tick(65);
        Assert.Equal(hp, Player.hp);
        Tick(35);
        Assert.Equal(hp - 60f, Player.hp);
        Tick(60);
        Assert.Equal(hp - 60f, Player.hp);
        Assert.Empty(errors);
    }

    [Fact]
    public void SawbladeRisesAndRunsItsPathWhileAvailable()
    {
        StartHost();
        Trap_Sawblade saw = Place<Trap_Sawblade>("Trap_Sawblade", new Vector3(5f, 0f), out Vector3 at);
        Player.ReqSetPosition(at, true);
        float hp = Player.hp;
        Tick(120);
        Assert.Equal(at, saw.transform.position);
        Assert.Equal(hp, Player.hp);

        saw.SetAvailable(true);
        // It rises and runs to its points in turn (up 4 first), cutting what is under it once a second.
        Tick(121);
        Assert.InRange(saw.transform.position.y - at.y, 3.9f, 4.1f);
        Player.ReqSetPosition(saw.transform.position, true);
        Tick(1);
        Assert.Equal(hp - 10f, Player.hp);
        Tick(60);
        Assert.Equal(hp - 10f, Player.hp);

        // Unavailable again, it sinks and stops where it is.
        saw.SetAvailable(false);
        Tick(30);
        Vector3 stopped = saw.transform.position;
        Tick(60);
        Assert.Equal(stopped, saw.transform.position);
        Assert.Empty(errors);
    }

    [Fact]
    public void TempleTileBlastsItsPointGroupsInTurnAfterAWarning()
    {
        StartHost();
        Trap_QTemple temple = Place<Trap_QTemple>("Trap_QTemple", new Vector3(5f, 0f), out Vector3 at);
        Player.ReqSetPosition(at + new Vector3(2f, 0f), true);
        float hp = Player.hp;
        temple.SetAvailable(true);
        int Warnings() => Object.FindObjectsByType<UI_AOEWarning_QTempleTile>(FindObjectsSortMode.None).Length;

        // Every 5 s each point group in turn is warned of for 1 s and then blasts: first the inner one (missing the
        // player), then the outer four tiles, one of them under the player.
        Tick(295);
        Assert.Equal(0, Warnings());
        TickUntil(() => Warnings() > 0, 10);
        Assert.Equal(1, Warnings());
        TickUntil(() => Warnings() == 4, 90);
        Assert.Equal(4, Warnings());
        Assert.Equal(hp, Player.hp);
        TickUntil(() => Player.hp < hp, 70);
        Assert.Equal(hp - 2f, Player.hp);
        Assert.Empty(errors);
    }

    [Fact]
    public void DragoHeadTurnedToANegativeAngleShowsTheSpriteOfThatAngle()
    {
        StartHost();
        Trap_Drago drago = Place<Trap_Drago>("Trap_Drago", new Vector3(5f, 0f), out _);
        // -90 is 270 degrees round: with 5 sprites, the one for 288.
        drago.fireAngle = -90f;
        Tick(5);
        Assert.Same(drago.sprites[4], drago.spriteRenderer.sprite);
        Assert.Empty(errors);
    }

    [Fact]
    public void FireTrapSteppedOnAgainWaitsItsWholeDelayBeforeBurning()
    {
        StartHost();
        Trap_Fire fire = Place<Trap_Fire>("Trap_Fire", new Vector3(5f, 0f), out Vector3 at);
        Player.ReqSetPosition(at, true);
        float hp = Player.hp;
        fire.SetAvailable(true);
        // The first firing burns twice and dies down 0.4 s after its flames (at 2.5 s); still stood on, it is
        // set off again 0.2 s later and burns 0.6 s + 0.3 s after that, at 3.6 s.
        Tick(100);
        Assert.Equal(hp - 60f, Player.hp);
        Tick(110);
        Assert.Equal(hp - 60f, Player.hp);
        Tick(12);
        Assert.Equal(hp - 90f, Player.hp);
        Assert.Empty(errors);
    }
}
