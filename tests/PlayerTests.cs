using System;
using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Xunit.Abstractions;

public class PlayerTests : HostedGameTest
{
    readonly ITestOutputHelper output;

    public PlayerTests(ITestOutputHelper output)
    {
        this.output = output;
    }

    [Fact]
    public void Probe()
    {
        Application.logMessageReceived += (c, st, t) => { if (t == LogType.Exception || t == LogType.Error) output.WriteLine("LOG " + c + "\n" + st); };
        StartHost();
        PlayerAvatar p = Player;
        output.WriteLine("pos " + p.transform.position);
        InputAction move = actions.FindAction("Player/Move", true);
        move.SetValue(new Vector2(1, 0));
        Tick(30);
        var ls = p.localDataStorage;
        output.WriteLine("pos " + p.transform.position + " input " + p.Input + " recv " + p.IsInputReceived + " canMove " + p.CanMove + " block " + p.blockMoveByInput);
        var tr = typeof(CombatBehaviour).GetField("transformAuthority", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(p);
        output.WriteLine("auth " + tr + " rb " + p.TopdownRigidbody + " nt " + p.networkTransform);
        foreach (var e in errors) output.WriteLine("ERR " + e);
    }
}
