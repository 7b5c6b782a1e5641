using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Mirror;
using UnityEngine;
using Xunit;

/// <summary>
/// The game's networking: its message encoding (GeneratedNetworkCode), a host started through its network
/// manager and authenticator, a second player joining, weaved commands and RPCs, SyncVar hooks.
/// </summary>
public class NetworkTests : GameTest
{
    #region Encoding

    public static IEnumerable<object[]> GeneratedPairs() =>
        typeof(GeneratedNetworkCode).GetMethods(BindingFlags.Public | BindingFlags.Static)
            .Where(m => m.Name.StartsWith("_Write_"))
            .Select(m => new object[] { m.Name.Substring("_Write_".Length) });

    // Every _Write_X of the game's generated code is read back by its _Read_X to the same value, consuming
    // exactly what was written; the same holds through the Writer<T>/Reader<T> delegates InitReadWriters sets.
    [Theory]
    [MemberData(nameof(GeneratedPairs))]
    public void GeneratedWriterAndReaderRoundTrip(string name)
    {
        MethodInfo write = typeof(GeneratedNetworkCode).GetMethod("_Write_" + name);
        Type type = write.GetParameters()[1].ParameterType;
        MethodInfo read = typeof(GeneratedNetworkCode).GetMethod("_Read_" + name)
            ?? typeof(GeneratedNetworkCode).GetMethods().Single(m => m.Name.StartsWith("_Read_") && m.ReturnType == type);
        seed = 0;
        object value = Sample(type);

        NetworkWriter writer = new NetworkWriter();
        write.Invoke(null, new[] { writer, value });
        NetworkReader reader = new NetworkReader(writer.ToArray());
        object back = read.Invoke(null, new object[] { reader });
        AssertSameValue(value, back, name);
        Assert.Equal(0, reader.Remaining);

        // as the game's weaved code sends it: writer.Write<T> / reader.Read<T>
        EngineLoop.Initialize();
        NetworkWriter viaDelegate = new NetworkWriter();
        typeof(NetworkWriter).GetMethod("Write").MakeGenericMethod(type).Invoke(viaDelegate, new[] { value });
        Assert.Equal(writer.ToArray(), viaDelegate.ToArray());
        NetworkReader delegateReader = new NetworkReader(viaDelegate.ToArray());
        AssertSameValue(value, typeof(NetworkReader).GetMethod("Read").MakeGenericMethod(type).Invoke(delegateReader, null), name);
        Assert.Empty(errors);
    }

    int seed;

    // A value of the type with every serialized field set to something other than its default, each field
    // of a record to another value (so fields read in the wrong order show).
    object Sample(Type type)
    {
        int k = ++seed;
        if (type == typeof(bool)) return k % 2 == 1;
        if (type == typeof(byte)) return (byte)(200 + k);
        if (type == typeof(sbyte)) return (sbyte)(-7 - k);
        if (type == typeof(short)) return (short)(-1234 - k);
        if (type == typeof(ushort)) return (ushort)(54321 + k);
        if (type == typeof(int)) return -123456 - k;
        if (type == typeof(uint)) return 3000000000u + (uint)k;
        if (type == typeof(long)) return -5000000000000L - k;
        if (type == typeof(ulong)) return 10000000000000000000UL + (ulong)k;
        if (type == typeof(float)) return 1.25f + k;
        if (type == typeof(double)) return 2.5 + k;
        if (type == typeof(string)) return "value" + k;
        if (type == typeof(Vector2)) return new Vector2(1.5f, -2.5f + k);
        if (type == typeof(Vector3)) return new Vector3(1.5f, -2.5f, 3.25f + k);
        if (type == typeof(Quaternion)) return new Quaternion(0.1f, 0.2f, 0.3f, 0.9f);
        if (type == typeof(Color)) return new Color(0.1f, 0.2f, 0.3f, 0.4f);
        if (type == typeof(Uri)) return new Uri("kcp://host" + k + ":7777");
        if (type == typeof(ArraySegment<byte>)) return new ArraySegment<byte>(new byte[] { 9, 8, (byte)k });
        if (type.IsEnum)
        {
            Array values = Enum.GetValues(type);
            return values.Length > 1 ? values.GetValue(1 + k % (values.Length - 1)) : Activator.CreateInstance(type);
        }
        if (type.IsArray)
        {
            Array array = Array.CreateInstance(type.GetElementType(), 2);
            for (int i = 0; i < 2; i++) array.SetValue(Sample(type.GetElementType()), i);
            return array;
        }
        // references to spawned objects travel as ids; none is spawned here
        if (typeof(UnityEngine.Object).IsAssignableFrom(type)) return null;

        FieldInfo[] fields = SerializedFields(type);
        if (fields.Any(f => f.IsInitOnly))
        {
            ConstructorInfo ctor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
            return ctor.Invoke(ctor.GetParameters().Select(p => Sample(p.ParameterType)).ToArray());
        }
        object value = type.IsValueType || type.GetConstructor(System.Type.EmptyTypes) == null
            ? RuntimeHelpers.GetUninitializedObject(type)
            : Activator.CreateInstance(type);
        foreach (FieldInfo field in fields) field.SetValue(value, Sample(field.FieldType));
        foreach (PropertyInfo property in SerializedProperties(type)) property.SetValue(value, Sample(property.PropertyType));
        return value;
    }

    static FieldInfo[] SerializedFields(Type type) =>
        type.GetFields(BindingFlags.Public | BindingFlags.Instance).Where(f => !f.IsNotSerialized).ToArray();

    // the game's records that keep their values in properties (the generated code sets them by name)
    static PropertyInfo[] SerializedProperties(Type type) => type.Assembly != typeof(GeneratedNetworkCode).Assembly
        ? new PropertyInfo[0]
        : type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.GetIndexParameters().Length == 0 && p.GetSetMethod() != null && p.GetGetMethod() != null).ToArray();

    static void AssertSameValue(object expected, object actual, string path)
    {
        if (expected == null || actual == null || expected is UnityEngine.Object)
        {
            Assert.True(ReferenceEquals(expected, actual) || (expected == null && actual is UnityEngine.Object o && !o), path);
            return;
        }
        Type type = expected.GetType();
        if (expected is ArraySegment<byte> segment)
        {
            Assert.Equal(segment.ToArray(), ((ArraySegment<byte>)actual).ToArray());
        }
        else if (type.IsArray)
        {
            Array a = (Array)expected, b = (Array)actual;
            Assert.True(a.Length == b.Length, path + ".Length");
            for (int i = 0; i < a.Length; i++) AssertSameValue(a.GetValue(i), b.GetValue(i), path + "[" + i + "]");
        }
        else if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(Uri) || type.Namespace == "UnityEngine"
            || SerializedFields(type).Length + SerializedProperties(type).Length == 0)
        {
            Assert.True(Equals(expected, actual), path + ": " + expected + " != " + actual);
        }
        else
        {
            foreach (FieldInfo field in SerializedFields(type)) AssertSameValue(field.GetValue(expected), field.GetValue(actual), path + "." + field.Name);
            foreach (PropertyInfo property in SerializedProperties(type)) AssertSameValue(property.GetValue(expected), property.GetValue(actual), path + "." + property.Name);
        }
    }

    #endregion

    #region Host and joining

    // The host's own player comes from the network manager's player prefab through PlayerSpawner, with what
    // the player's local data sent in CmdSetDefaultPlayerData.
    [Fact]
    public void HostSpawnsItsPlayerThroughPlayerSpawner()
    {
        PlayerAvatar player = StartHost();

        Assert.NotNull(player);
        Assert.True(player.isLocalPlayer && player.isServer && player.isOwned);
        Assert.IsType<BratavexNetworkManager>(NetworkManager.singleton);
        PlayerSpawner spawner = player.GetComponent<PlayerSpawner>();
        Assert.Equal(new[] { spawner }, PlayerSpawner.MultiplayerList);
        Assert.True(NetworkServer.spawned.ContainsKey(player.netId));
        Assert.True(DungeonManager.Instance && NetworkServer.spawned.ContainsKey(DungeonManager.Instance.netId));
        Assert.Equal(PlayerName, player.playerNameSource);
        Assert.Equal(BratavexNetworkAuthenticator.GetOrCreateHostSelfGuid(), spawner.playerGuid);
    }

    // A second player's client sends its version first: the authenticator accepts the host's own version and
    // refuses any other; the manager spawns a player only for an approved connection and drops the others.
    [Theory]
    [InlineData(true, "SUCCESS_WELCOME_CLIENT")]
    [InlineData(false, "DIFFERENT_VERSION")]
    public void SecondClientIsAuthenticatedByVersionAndSpawned(bool sameVersion, string answer)
    {
        StartHost();
        LocalTransport transport = (LocalTransport)Transport.active;
        int client = transport.ConnectClient();
        transport.SendFromClient(client, new BratavexNetworkAuthenticator.VersionMessage
        {
            version = sameVersion ? Application.version : Application.version + "-other",
            playerGuid = ""
        });
        Tick();
        BratavexNetworkAuthenticator.VersionResponseMessage response =
            Assert.Single(transport.ReceivedMessages<BratavexNetworkAuthenticator.VersionResponseMessage>(client));
        Assert.Equal(answer, response.errorMessage);
        Assert.Equal(answer == "SUCCESS_WELCOME_CLIENT", response.success);
        Assert.Equal(response.success, !string.IsNullOrEmpty(response.playerGuid));

        transport.SendFromClient(client, new ReadyMessage());
        transport.SendFromClient(client, new AddPlayerMessage());
        Tick(5);
        if (response.success)
        {
            NetworkIdentity joined = NetworkServer.connections[client].identity;
            Assert.NotNull(joined);
            Assert.Equal(2, PlayerSpawner.MultiplayerList.Count);
            Assert.Contains(transport.ReceivedMessages<SpawnMessage>(client),
                m => m.netId == joined.netId && (m.spawnFlags & SpawnFlags.isOwner) != 0);
        }
        else
        {
            Assert.False(NetworkServer.connections.ContainsKey(client));
            Assert.Single(PlayerSpawner.MultiplayerList);
        }
    }

    // Once the room is closed (the run started), only a player coming back with the guid the host gave it is
    // let in again, as a rejoin, and spawned; a newcomer is refused.
    [Fact]
    public void ClosedRoomTakesBackOnlyARejoiningPlayer()
    {
        StartHost();
        LocalTransport transport = (LocalTransport)Transport.active;
        int first = transport.ConnectClient();
        string guid = Handshake(transport, first, "").playerGuid;
        transport.DisconnectClient(first);
        Tick();
        BratavexNetworkAuthenticator.allowConnection = false;
        try
        {
            int newcomer = transport.ConnectClient();
            Assert.Equal("LOBBY_NOT_CREATED_OR_RUN_ALREADY_STARTED", Handshake(transport, newcomer, "").errorMessage);

            int returning = transport.ConnectClient();
            BratavexNetworkAuthenticator.VersionResponseMessage answer = Handshake(transport, returning, guid);
            Assert.True(answer.success);
            Assert.Equal("SUCCESS_WELCOME_REJOIN", answer.errorMessage);
            Assert.Equal(guid, answer.playerGuid);
            transport.SendFromClient(returning, new ReadyMessage());
            transport.SendFromClient(returning, new AddPlayerMessage());
            Tick(5);
            Assert.NotNull(NetworkServer.connections[returning].identity);
        }
        finally
        {
            BratavexNetworkAuthenticator.allowConnection = true;
        }
    }

    // A second start of the game on this machine joins the host by address (--join): it connects over the transport
    // to the port the host listens on, passes the version handshake and gets its player, with the name of its own
    // profile, on the host's meeting floor; it sees the host's player there too.
    [Fact]
    public void SecondStartJoinsTheHostByAddress()
    {
        StartHost();
        NpcTests.StartChapterOne();
        string folder = Path.Combine(Environment.GetEnvironmentVariable("GAME_SAVE_DIR"), "second-player");
        // the second player's own profile, made by a start of its own
        string profile = RunStart(folder, 0, "", ":quit\n").StandardOutput.ReadToEnd();
        string name = Regex.Match(profile, "플레이어 기본 정보 받아옴 : ([^,]+),").Groups[1].Value;
        Assert.NotEqual("", name);

        (Process joined, Func<string> Output, PlayerAvatar guest) = JoinByAddress(folder);
        using Process second = joined;
        second.StandardInput.WriteLine(":print player");
        for (int i = 0; i < 60 * 5 && !Output().Contains("other player: "); i++)
        {
            Tick();
            System.Threading.Thread.Sleep(16);
        }
        second.StandardInput.WriteLine(":quit");
        second.WaitForExit(30000);
        Tick(5);

        Assert.Contains("start: joined 127.0.0.1", Output());
        Assert.Contains("other player: " + Player.Name, Output());
        Assert.NotNull(guest);
        Assert.Equal(name, guest.Name);
        Assert.Equal(DungeonManager.Instance.FindFloorByName("MultiZone").guid, guest.currentFloorGuid);
        // it left when its start quit
        Assert.Single(PlayerSpawner.MultiplayerList);
        Assert.Empty(errors);
    }

    // A joined start makes its new run save with the save version (the host's own gets it from the host's save on
    // arriving at a floor): when the host takes the run into a dungeon stage, the joined start reaches the floor with
    // no "another version" box.
    [Fact]
    public void JoinedStartReachesADungeonFloorWithNoOtherVersionBox()
    {
        (Process joined, Func<string> Output, PlayerAvatar guest) = JoinedInChapterOne();
        using Process second = joined;
        string multiZone = guest.currentFloorGuid;

        DungeonManager.Instance.LoadStageAndMove("Chapter1_Lair");
        TickBothUntil(second, () => guest.currentFloorGuid != multiZone && Output().Contains("OnFloorRenderFinalized : " + guest.currentFloorGuid));
        second.StandardInput.WriteLine(":print ui");
        second.StandardInput.WriteLine(":quit");
        second.WaitForExit(30000);

        Assert.Contains("OnFloorRenderFinalized : " + guest.currentFloorGuid, Output());
        Assert.Contains("ui: (no panel holds control)", Output());
        Assert.Empty(errors);
    }

    // A combat room's fight holds a joined player from walking out, not from the game's own move: the host's pick of
    // the next floor on the world map takes the held player along, out of the fight, and the old floor is released.
    [Fact]
    public void JoinedPlayerHeldInACombatRoomIsTakenAlongToTheNextFloor()
    {
        (Process joined, Func<string> Output, PlayerAvatar guest) = JoinedInChapterOne();
        using Process second = joined;
        DungeonManager.Instance.LoadStageAndMove("Prologue_Depths");
        FloorData[] battles = DungeonManager.Instance.generatedFloors.Values.Where(f => f.name == "Depths_Battle").ToArray();
        TickBothUntil(second, () => guest.currentFloorGuid == Player.currentFloorGuid && Output().Contains("OnFloorRenderFinalized : " + guest.currentFloorGuid));
        Player.MoveFloorViaWorldmap(battles[0].guid, true, "FLOORSTARTING");
        TickBothUntil(second, () => guest.currentFloorGuid == battles[0].guid && Output().Contains("OnFloorRenderFinalized : " + battles[0].guid));
        FloorGenerator held = FloorGenerator.FindByGuid(battles[0].guid);
        RandomEnemyPhaseSpawner room = UnityEngine.Object.FindObjectsOfType<RandomEnemyPhaseSpawner>().First(s => s.spawnPhases.ambush);
        guest.ReqSetPosition((room.detectArea_lb + room.detectArea_rt) / 2f, true);
        TickBothUntil(second, () => guest.IsInBattle);

        Player.MoveFloorViaWorldmap(battles[1].guid, true, "FLOORSTARTING");
        TickBothUntil(second, () => guest.currentFloorGuid == battles[1].guid && !held);
        Vector3 start = FloorGenerator.FindByGuid(battles[1].guid).FindSpawnPoint("FLOORSTARTING").SpawnPoint;
        // the joined start's own position reaches the host
        TickBothUntil(second, () => Vector3.Distance(start, guest.transform.position) < 2f);
        second.StandardInput.WriteLine(":quit");
        second.WaitForExit(30000);

        Assert.False(held);
        Assert.InRange(Vector3.Distance(start, guest.transform.position), 0f, 2f);
        Assert.False(guest.IsInBattle);
    }

    /// <summary>The host in the first chapter, and a second start, its profile made first, joined by address.</summary>
    static (Process second, Func<string> output, PlayerAvatar guest) JoinedInChapterOne()
    {
        StartHost();
        NpcTests.StartChapterOne();
        string folder = Path.Combine(Environment.GetEnvironmentVariable("GAME_SAVE_DIR"), "second-player");
        RunStart(folder, 0, "", ":quit\n").WaitForExit(60000);
        return JoinByAddress(folder);
    }

    /// <summary>Both starts run their frames (each ticks on its own) until done holds, for a minute at most.</summary>
    static void TickBothUntil(Process second, Func<bool> done)
    {
        for (int i = 0; i < 60 * 60 && !done(); i++, System.Threading.Thread.Sleep(16))
        {
            second.StandardInput.WriteLine(":tick 2");
            Tick(2);
        }
    }

    /// <summary>A second start (its profile in the folder) joins the host by address, while the host runs its frames (each
    /// start ticks on its own) until it has joined and its player stands on a floor; output gives what it wrote so far.</summary>
    static (Process second, Func<string> output, PlayerAvatar guest) JoinByAddress(string folder)
    {
        Process second = RunStart(folder, ((LocalTransport)Transport.active).ListeningPort, "--join 127.0.0.1", null);
        StringBuilder output = new StringBuilder();
        second.OutputDataReceived += (sender, line) => { lock (output) output.AppendLine(line.Data); };
        second.BeginOutputReadLine();
        string Output() { lock (output) return output.ToString(); }
        PlayerAvatar guest = null;
        for (int i = 0; i < 60 * 60 && !(Output().Contains("start: ") && !string.IsNullOrEmpty(guest?.currentFloorGuid)) && !second.HasExited; i++)
        {
            Tick();
            System.Threading.Thread.Sleep(16);
            guest = guest ?? PlayerSpawner.MultiplayerList.FirstOrDefault(p => p && !p.isOwned)?.PlayerAvatar;
        }
        return (second, Output, guest);
    }

    /// <summary>The start as a process of its own, with its own save folder and the port it listens on or dials.</summary>
    static Process RunStart(string folder, int port, string arguments, string input)
    {
        ProcessStartInfo start = new ProcessStartInfo("dotnet", "\"" + typeof(GameStart).Assembly.Location + "\" " + arguments)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        start.Environment["GAME_SAVE_DIR"] = folder;
        start.Environment["GAME_STEAM_CLOUD_DIR"] = Path.Combine(folder, "steamcloud");
        start.Environment["GAME_PORT"] = port.ToString();
        Process process = Process.Start(start);
        if (input != null)
        {
            process.StandardInput.Write(input);
            process.StandardInput.Close();
        }
        return process;
    }

    /// <summary>A second player's client joins through the version handshake and asks for its player.</summary>
    internal static int Join(LocalTransport transport)
    {
        int client = transport.ConnectClient();
        transport.SendFromClient(client, new BratavexNetworkAuthenticator.VersionMessage { version = Application.version, playerGuid = "" });
        Tick();
        transport.SendFromClient(client, new ReadyMessage());
        transport.SendFromClient(client, new AddPlayerMessage());
        Tick(5);
        return client;
    }

    static BratavexNetworkAuthenticator.VersionResponseMessage Handshake(LocalTransport transport, int client, string playerGuid)
    {
        transport.SendFromClient(client, new BratavexNetworkAuthenticator.VersionMessage { version = Application.version, playerGuid = playerGuid });
        Tick();
        return Assert.Single(transport.ReceivedMessages<BratavexNetworkAuthenticator.VersionResponseMessage>(client));
    }

    #endregion

    #region Commands, RPCs and SyncVars

    // UnitAvatar's commands sent by a joined client travel as CommandMessages: the registered invoker reads
    // the arguments (a number, a reference to another player) and runs the command on the sender's own
    // player; a command for a player the client does not own is refused.
    [Fact]
    public void ClientCommandsReachUnitAvatarThroughTheReader()
    {
        PlayerAvatar host = StartHost();
        LocalTransport transport = (LocalTransport)Transport.active;
        int client = Join(transport);
        PlayerAvatar guest = NetworkServer.connections[client].identity.GetComponent<PlayerAvatar>();
        host.SetMoney(0);

        SendCommand(transport, client, guest, "System.Void UnitAvatar::CmdSetMoney(System.Int32)", w => w.WriteVarInt(250));
        SendCommand(transport, client, guest, "System.Void UnitAvatar::CmdGiveMoney(UnitAvatar,System.Int32)", w =>
        {
            w.WriteNetworkBehaviour(host);
            w.WriteVarInt(40);
        });
        SendCommand(transport, client, host, "System.Void UnitAvatar::CmdSetMoney(System.Int32)", w => w.WriteVarInt(999));
        Tick();

        Assert.Equal(210, guest.Money);
        Assert.Equal(40, host.Money);
    }

    // A weaved TargetRpc: the host's server shortens the cooldown of its player's Flame Sword Fall charm (as the
    // crossbow's last combo hit does); the call is written into an RpcMessage for the owner's connection and
    // the owner's client reads it back into the charm's user code, where the cooldown timer lives.
    [Fact]
    public void WeavedTargetRpcReachesTheOwnersCharm()
    {
        PlayerAvatar player = StartHost();
        player.Inventory.AddItemAtPosition(new ItemMetadata(1, FlameSwordFallItem, 1), new ItemPosition(0, 0));
        Charm_FlameSwordFall charm = Assert.IsType<Charm_FlameSwordFall>(player.Inventory.FindItem(0, 0).Charm);
        charm.FireCasting(player.transform.position, null);
        Assert.Equal(1f, charm.GetCooldownRatio());

        charm.CooldownDecrease(0.5f);
        Assert.Equal(1f, charm.GetCooldownRatio());
        Tick();

        Assert.Equal(0.5f, charm.GetCooldownRatio(), 2);
    }

    // Where no server runs (as on a joined client) the weaved [ServerCallback]/[Server] checks keep the server's
    // logic from running: the QQ boss's mouse orb, with no owner there, is not ended by the client itself (no
    // RPC sent without a server), it stays shown until the server destroys it.
    [Fact]
    public void QQBossMouseOrbRunsNoServerLogicWithoutAServer()
    {
        BuildOnlineScene();
        QQBossMouseOrb orb = UnityEngine.Object.Instantiate(Resources.Load<GameObject>("QQBoss/QQBossMouseOrb")).GetComponent<QQBossMouseOrb>();
        Tick(5);

        Assert.True(orb.spriteRenderer.enabled);
        Assert.Empty(errors);
    }

    // A joined client's command that throws on the server (a weapon this host does not have) is caught as Mirror
    // catches it and the connection kept; with the player's consent the line it logs becomes a disconnect report.
    [Fact]
    public void ConnectionsExceptionWritesADisconnectReport()
    {
        StartHost();
        OptionsBinding.Instance.ChangeDataCollectionAgreementState(true);
        LocalTransport transport = (LocalTransport)Transport.active;
        int client = Join(transport);
        WeaponControllerSimple weapons = NetworkServer.connections[client].identity.GetComponent<WeaponControllerSimple>();

        SendCommand(transport, client, weapons, "System.Void WeaponControllerSimple::CmdEquipWeapon(System.Boolean,System.Int32,System.Boolean)", w =>
        {
            w.Write(false);
            w.Write(999999);
            w.Write(false);
        });
        Tick();

        string report = Assert.Single(File.ReadAllLines(PelvaRex.PelvaRexManager.FilePath));
        Assert.Contains("\"log_source\":\"server\",\"error_kind\":\"handle\",\"log_type\":\"network_error\"", report);
        Assert.StartsWith("{\"message\":\"Caught an Exception when handling a message from: connection(" + client + ")", report);
        Assert.True(NetworkServer.connections.ContainsKey(client));
    }

    // A network error's record for sending, written by JsonUtility as its comment intends, keeps the time it was made.
    [Fact]
    public void NetworkErrorRecordKeepsItsTimeWhenJsonUtilityWritesIt()
    {
        var error = new PelvaRex.AnalyticsEvent_NetworkError { created_at = new DateTime(2024, 5, 1, 12, 30, 0, DateTimeKind.Utc) };
        string json = JsonUtility.ToJson(new PelvaRex.AnalyticsEvent_NetworkError_ForWebRequest(error));
        Assert.Contains("\"created_at\":\"2024-05-01T12:30:00.0000000Z\"", json);
    }

    // A joined client's attack reaches the server as its weapon controller's command (its input runs on the client):
    // there its golem gun starts attacking and fires at the client's aim, hitting the enemy, until the button is let go.
    [Fact]
    public void JoinedClientsAttackCommandMakesItsGolemGunFire()
    {
        StartHost(InventoryTests.PastTheFirstTutorials);
        LocalTransport transport = (LocalTransport)Transport.active;
        int client = Join(transport);
        PlayerAvatar guest = NetworkServer.connections[client].identity.GetComponent<PlayerAvatar>();
        WeaponControllerSimple weapons = guest.GetComponent<WeaponControllerSimple>();
        guest.Inventory.AddItemAtPosition(new ItemMetadata(11, GolemGunItem, 1), new ItemPosition(1, 1));
        Charm_Golem gun = (Charm_Golem)guest.Inventory.FindItem(1, 1).Charm;
        guest.AddCustomStat(ECustomStat.PhysicalDamage, 10);
        UnitAvatar slime = CombatTests.Summon("Slime", guest.transform.position + new Vector3(4f, 0));
        slime.CanMove = false;
        slime.NetworkmaxHp = 300;
        slime.Networkhp = 300;
        guest.NetworkaimObject.transform.position = slime.transform.position;
        Tick(30);

        SendCommand(transport, client, weapons, "System.Void WeaponControllerSimple::CmdAttackButtonDown(UnityEngine.Vector2,System.Int32)", w =>
        {
            w.Write(Vector2.right);
            w.Write(0);
        });
        TickUntil(() => slime.hp < 300f, 90);
        Assert.True(gun.IsAttackingOnServer);
        Assert.True(slime.hp < 300f);

        SendCommand(transport, client, weapons, "System.Void WeaponControllerSimple::CmdAttackButtonUp()", w => { });
        Tick();
        Assert.False(gun.IsAttackingOnServer);
        Assert.Empty(errors);
    }

    // A command of the plain source, woven as Mirror's weaver does: a joined client's chat line arrives as
    // DungeonManager's CmdChat with its arguments written by the call (the speaker, its name, the line); the server
    // reads them back and runs the command's body, which hands the line to everyone.
    [Fact]
    public void JoinedClientsChatLineIsACommandTheServerRuns()
    {
        StartHost();
        LocalTransport transport = (LocalTransport)Transport.active;
        int client = Join(transport);
        PlayerAvatar guest = NetworkServer.connections[client].identity.GetComponent<PlayerAvatar>();

        List<string> heard = Heard(_ =>
        {
            SendCommand(transport, client, DungeonManager.Instance, "System.Void DungeonManager::CmdChat(PlayerAvatar,System.String,System.String)", w =>
            {
                w.Write(guest);
                w.Write("Guest");
                w.Write("hello from the guest");
            });
            Tick(2);
        });

        Assert.Contains("Guest : hello from the guest", heard);
        (PlayerAvatar speaker, string name, string line) = ChatSent(transport, client).Last();
        Assert.Equal((guest, "Guest", "hello from the guest"), (speaker, name, line));
        Assert.Empty(errors);
    }

    // A client RPC of the plain source, woven: the host's chat line is written into an RpcMessage for every client;
    // the joined client gets the speaker, name and line, and the host's own client runs the body when the message
    // reaches it through its local connection, on the next frame.
    [Fact]
    public void HostsChatLineReachesEveryClientAsAnRpc()
    {
        PlayerAvatar host = StartHost();
        LocalTransport transport = (LocalTransport)Transport.active;
        int client = Join(transport);

        List<string> heard = Heard(heardSoFar =>
        {
            DungeonManager.Instance.Chat(host, host.Name, "hello from the host");
            Assert.Equal((host, host.Name, "hello from the host"), ChatSent(transport, client).Single());
            Assert.DoesNotContain(host.Name + " : hello from the host", heardSoFar);
            Tick();
        });

        Assert.Contains(host.Name + " : hello from the host", heard);
        Assert.Empty(errors);
    }

    // A target RPC of the plain source, woven: the server sends a player a message of its own; the joined client gets
    // it without the connection argument while the host's client does not run it, and runs it once it is the target.
    [Fact]
    public void TargetRpcReachesOnlyItsConnection()
    {
        PlayerAvatar host = StartHost();
        LocalTransport transport = (LocalTransport)Transport.active;
        int client = Join(transport);
        ushort hash = (ushort)"System.Void UnitAvatar::TargetSendCustomMessage(Mirror.NetworkConnectionToClient,System.String)".GetStableHashCode();

        List<string> heard = Heard(_ =>
        {
            host.TargetSendCustomMessage(NetworkServer.connections[client], "for the guest");
            Tick();
        });
        NetworkReader reader = new NetworkReader(transport.ReceivedMessages<RpcMessage>(client).Single(m => m.functionHash == hash).payload);
        Assert.Equal("for the guest", reader.Read<string>());
        Assert.Equal(0, reader.Remaining);
        Assert.DoesNotContain("TargetSendCustomMessage : for the guest", heard);

        heard = Heard(heardSoFar =>
        {
            host.TargetSendCustomMessage(host.connectionToClient, "for the host");
            Assert.DoesNotContain("TargetSendCustomMessage : for the host", heardSoFar);
            Tick();
        });
        Assert.Contains("TargetSendCustomMessage : for the host", heard);
        Assert.Single(transport.ReceivedMessages<RpcMessage>(client), m => m.functionHash == hash);
        Assert.Empty(errors);
    }

    // A strong hit or a death knocks a joined client's player up (the hit reaction lifts the server's copy of a body its
    // own client moves): that copy lands, so the reaction ends and it moves again, alive or once the host revives it
    // (REVIVE <index>).
    [Fact]
    public void JoinedPlayerKnockedUpOrRevivedMovesAgain()
    {
        StartHost();
        int client = Join((LocalTransport)Transport.active);
        PlayerAvatar guest = NetworkServer.connections[client].identity.GetComponent<PlayerAvatar>();
        guest.ApplyDamage(DamageInstance.GetDamage(null, null, Vector3.zero, uint.MaxValue, 1f, staggeringLevel: 120));
        Assert.False(guest.CanMove);
        Tick(90);
        Assert.True(guest.CanMove);

        guest.ApplyDamage(DamageInstance.GetDamage(null, null, Vector3.zero, uint.MaxValue, 10000f, EDamageType.Slice, EDamageFromType.None));
        Assert.True(guest.IsDead);
        Tick(60);

        Type("REVIVE " + guest.GetComponent<PlayerSpawner>().currentPlayerIdx);
        Tick(60);

        Assert.False(guest.IsDead);
        Assert.True(guest.CanMove);
    }

    /// <summary>What the game logs while the action runs (the action sees it so far).</summary>
    static List<string> Heard(Action<List<string>> act)
    {
        List<string> heard = new List<string>();
        Application.LogCallback listen = (condition, stackTrace, type) => heard.Add(condition);
        Application.logMessageReceived += listen;
        try
        {
            act(heard);
        }
        finally
        {
            Application.logMessageReceived -= listen;
        }
        return heard;
    }

    /// <summary>The chat lines the server sent a joined client, read back from their RpcChat messages.</summary>
    static List<(PlayerAvatar speaker, string name, string line)> ChatSent(LocalTransport transport, int client)
    {
        ushort hash = (ushort)"System.Void DungeonManager::RpcChat(PlayerAvatar,System.String,System.String)".GetStableHashCode();
        return transport.ReceivedMessages<RpcMessage>(client).Where(m => m.functionHash == hash).Select(m =>
        {
            NetworkReader reader = new NetworkReader(m.payload);
            return (reader.Read<PlayerAvatar>(), reader.Read<string>(), reader.Read<string>());
        }).ToList();
    }

    const int FlameSwordFallItem = 301, GolemGunItem = 424;

    static void SendCommand(LocalTransport transport, int client, NetworkBehaviour target, string function, Action<NetworkWriter> arguments)
    {
        NetworkWriter writer = new NetworkWriter();
        arguments(writer);
        transport.SendFromClient(client, new CommandMessage
        {
            netId = target.netId,
            componentIndex = target.ComponentIndex,
            functionHash = (ushort)function.GetStableHashCode(),
            payload = writer.ToArraySegment()
        });
    }

    // Setting a UnitAvatar SyncVar marks the dirty bit under which its SerializeSyncVars sends that same
    // field, so a client's update carries the value that changed and nothing else.
    [Fact]
    public void UnitAvatarSyncVarsAreSentUnderTheirOwnDirtyBit()
    {
        // the player prefab's unit, off the network (so no hook runs; the server sends the same bytes)
        PlayerAvatar player = UnityEngine.Object.Instantiate(Resources.Load<GameObject>("Prefabs/Player")).GetComponent<PlayerAvatar>();
        List<string> wrong = new List<string>();
        foreach (PropertyInfo property in typeof(UnitAvatar).GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
        {
            FieldInfo field = SyncVarField(property);
            if (field == null || typeof(UnityEngine.Object).IsAssignableFrom(property.PropertyType))
            {
                continue;
            }
            object value = Changed(property.GetValue(player));
            player.ClearAllDirtyBits();
            property.SetValue(player, value);
            NetworkWriter writer = new NetworkWriter();
            player.SerializeSyncVars(writer, false);

            NetworkReader reader = new NetworkReader(writer.ToArray());
            ulong mask = reader.ReadVarULong();
            object sent;
            try
            {
                sent = typeof(NetworkReader).GetMethod("Read").MakeGenericMethod(property.PropertyType).Invoke(reader, null);
                // PlayerAvatar's own SyncVars follow under the same mask, none of them set
                Assert.Equal(mask, reader.ReadVarULong());
            }
            catch (TargetInvocationException)
            {
                sent = "too few bytes";
            }
            if ((mask & (mask - 1)) != 0 || !Equals(sent, value) || reader.Remaining != 0)
            {
                wrong.Add($"{field.Name}: set {value}, sent {sent} (mask {mask}, {reader.Remaining} bytes left)");
            }
        }
        Assert.Empty(wrong);
    }

    static FieldInfo SyncVarField(PropertyInfo property)
    {
        if (!property.Name.StartsWith("Network") || property.SetMethod == null)
        {
            return null;
        }
        FieldInfo field = typeof(UnitAvatar).GetField(property.Name.Substring("Network".Length), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        return field != null && field.IsDefined(typeof(SyncVarAttribute)) ? field : null;
    }

    static object Changed(object value)
    {
        switch (value)
        {
            case bool b: return !b;
            case sbyte sb: return (sbyte)(sb + 3);
            case int i: return i + 7;
            case float f: return f + 1.5f;
            case string s: return s + "x";
            case Vector2 v: return v + new Vector2(1.5f, -2f);
            case Enum e:
                Array values = Enum.GetValues(e.GetType());
                return values.GetValue((Array.IndexOf(values, e) + 1) % values.Length);
            default: throw new ArgumentException("no changed value for " + value);
        }
    }

    // The hooks of the player's SyncVars run on the host when the game's code changes them: money (the HUD's
    // money indicator and the shop listen), the run's sapphires and the main quest progress.
    [Fact]
    public void SyncVarHooksOfThePlayerFire()
    {
        PlayerAvatar player = StartHost();
        PlayerSpawner spawner = player.GetComponent<PlayerSpawner>();
        PlayerLocalDataStorage storage = player.GetComponent<PlayerLocalDataStorage>();
        List<string> heard = new List<string>();
        player.OnMoneyChanged += money => heard.Add("money " + money);
        spawner.OnSapphireInRunChangedClientside += sapphire => heard.Add("sapphire " + sapphire);
        storage.OnMainQuestProgressChangedClientside += progress => heard.Add("progress " + progress);

        player.SetMoney(120);
        player.AddMoney(30);
        player.SetMoney(150);
        spawner.CmdSetSapphireInRun(7);
        SwitchManager.SetDestinySwitch("PrologueClear", true);
        storage.UpdateMainQuestProgress();

        Assert.Equal(new[] { "money 120", "money 150", "sapphire 7", "progress " + storage.mainQuestProgress }, heard);
        Assert.NotEqual(0, storage.mainQuestProgress);
    }

    #endregion
}
