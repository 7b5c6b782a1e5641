/*
 * Registers the script intrinsics. Each one is built through Create, which records it, and then
 * gets its parameters and a code lambda. Each lambda reads its arguments from the context by the
 * same names given to AddParam, so the two must match. Game state such as SwitchManager,
 * DungeonManager.Instance and SaveManager.Current is read when a script calls the intrinsic, not
 * when it is registered. Because Initialize starts by calling Destroy, calling it again replaces
 * the previous set instead of adding to it.
 */
using System.Collections.Generic;
using Miniscript;
using Mirror;
using UnityEngine;

/// <summary>
/// Registers the game's own intrinsics that data scripts call:
/// getSwitch(name), setSwitch(name, value), getDestinySwitch(name), setDestinySwitch(name, value,
/// highlight=1), getEnv(key, default=0), setEnv(key, value) (server only), getSave(key, default=0)
/// and log(s). Switch values are 1 or 0. Destroy disables them until the next Initialize.
/// </summary>
public static class MiniscriptGlobal
{
    /// <summary>
    /// Tracks every intrinsic created since the last Destroy so that Destroy can reach them. The
    /// list itself is reused across cycles.
    /// </summary>
    private static readonly List<Intrinsic> registered = new List<Intrinsic>();

    public static void Initialize()
    {
        // Without this, a second Initialize would leave the earlier intrinsics active and the
        // registered list would keep growing.
        Destroy();

        Intrinsic f = Create("getSwitch");
        f.AddParam("name", "");
        f.code = (context, partialResult) =>
            new Intrinsic.Result(ValNumber.Truth(SwitchManager.GetSwitch(context.GetLocalString("name"), false)));

        f = Create("setSwitch");
        f.AddParam("name", "");
        // value defaults to 1, so setSwitch("x") with no value passes true.
        f.AddParam("value", 1);
        f.code = (context, partialResult) =>
        {
            SwitchManager.SetSwitch(context.GetLocalString("name"), context.GetLocalBool("value"));
            return Intrinsic.Result.Null;
        };

        f = Create("getDestinySwitch");
        f.AddParam("name", "");
        f.code = (context, partialResult) =>
            new Intrinsic.Result(ValNumber.Truth(SwitchManager.GetDestinySwitch(context.GetLocalString("name"), false)));

        f = Create("setDestinySwitch");
        f.AddParam("name", "");
        f.AddParam("value", 1);
        // highlight also defaults to 1, so it stays on unless the script passes 0.
        f.AddParam("highlight", 1);
        f.code = (context, partialResult) =>
        {
            SwitchManager.SetDestinySwitch(context.GetLocalString("name"), context.GetLocalBool("value"), context.GetLocalBool("highlight"));
            return Intrinsic.Result.Null;
        };

        f = Create("getEnv");
        f.AddParam("key", "");
        f.AddParam("default", 0);
        f.code = (context, partialResult) =>
        {
            // The default is returned when there is no dungeon or the key is absent: getEnv("k",
            // 5) with no DungeonManager gives 5.
            int value = context.GetLocalInt("default");
            DungeonManager dungeon = DungeonManager.Instance;
            if (dungeon != null && dungeon.dungeonEnvironment.TryGetValue(context.GetLocalString("key"), out int found))
            {
                value = found;
            }
            return new Intrinsic.Result(value);
        };

        f = Create("setEnv");
        f.AddParam("key", "");
        f.AddParam("value", 0);
        f.code = (context, partialResult) =>
        {
            // Writes only on an active server with a DungeonManager. Otherwise the environment is
            // left untouched and only a warning is logged.
            if (NetworkServer.active && DungeonManager.Instance)
            {
                // The indexer adds a new key or overwrites an existing value.
                DungeonManager.Instance.dungeonEnvironment[context.GetLocalString("key")] = context.GetLocalInt("value");
            }
            else
            {
                Debug.LogWarning("[MiniScript] setEnv는 서버에서만 동작함");
            }
            return Intrinsic.Result.Null;
        };

        f = Create("getSave");
        f.AddParam("key", "");
        f.AddParam("default", 0);
        f.code = (context, partialResult) =>
        {
            int value = context.GetLocalInt("default");
            // Without a current save the default comes back as is; with one, the default is passed
            // on to GetInt as its fallback.
            if (SaveManager.Current != null)
            {
                value = SaveManager.Current.GetInt(context.GetLocalString("key"), value);
            }
            return new Intrinsic.Result(value);
        };

        f = Create("log");
        f.AddParam("s", "");
        f.code = (context, partialResult) =>
        {
            Debug.Log("[MiniScript] " + context.GetLocalString("s"));
            return Intrinsic.Result.Null;
        };
    }

    private static Intrinsic Create(string name)
    {
        // The intrinsic is returned before it has parameters or code, so the caller must fill both
        // in.
        Intrinsic intrinsic = Intrinsic.Create(name);
        registered.Add(intrinsic);
        return intrinsic;
    }

    public static void Destroy()
    {
        // Scripts still holding one of these get an error instead of reaching torn-down game state.
        foreach (Intrinsic intrinsic in registered)
        {
            intrinsic.code = null;
        }
        // Emptying the list lets the next Initialize start fresh, and the disabled intrinsics are
        // no longer tracked.
        registered.Clear();
    }
}
