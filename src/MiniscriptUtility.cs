using System;
using System.Collections;
using Miniscript;
using UnityEngine;

/// <summary>
/// Runs the MiniScript snippets data carries. Every script sees the dungeon environment
/// (DungeonManager.dungeonEnvironment, e.g. ChapterNum) as global numbers, and the game's intrinsics
/// that MiniscriptGlobal registers.
/// </summary>
public static class MiniscriptUtility
{
    // A script run at once may take this long (seconds) before it is cut off.
    private const double RunScriptTimeLimit = 1.0;
    // A script run over frames gets this much time a frame.
    private const double CoroutineSliceTime = 0.01;

    /// <summary>
    /// Puts every dungeon environment value into the (compiled) interpreter's globals.
    /// </summary>
    public static void SetGlobalVariables(Interpreter interpreter)
    {
        if (interpreter == null || !DungeonManager.Instance)
        {
            return;
        }
        foreach (var pair in DungeonManager.Instance.dungeonEnvironment)
        {
            interpreter.SetGlobalValue(pair.Key, new ValNumber(pair.Value));
        }
    }

    private static Interpreter Create(string script)
    {
        var interpreter = new Interpreter();
        interpreter.standardOutput = s => Debug.Log("[MiniScript] " + s);
        interpreter.errorOutput = s => Debug.LogWarning("[MiniScript] " + s);
        interpreter.Reset(script ?? "");
        interpreter.Compile();
        SetGlobalVariables(interpreter);
        return interpreter;
    }

    /// <summary>
    /// Runs the script to its end now and returns the interpreter, so callers read the globals it
    /// set. A script still running after a second is stopped with a warning.
    /// </summary>
    public static Interpreter RunScript(string script)
    {
        Interpreter interpreter = Create(script);
        interpreter.RunUntilDone(RunScriptTimeLimit, false);
        if (!interpreter.done)
        {
            Debug.LogWarning("[MiniScript] 실행 시간 초과로 중단됨");
            interpreter.Stop();
        }
        return interpreter;
    }

    /// <summary>
    /// Runs the script a slice a frame (so it may wait), then hands the interpreter to onFinished.
    /// </summary>
    public static IEnumerator RunScriptCoroutine(string script, Action<Interpreter> onFinished = null)
    {
        Interpreter interpreter = Create(script);
        while (!interpreter.done)
        {
            interpreter.RunUntilDone(CoroutineSliceTime, true);
            if (!interpreter.done)
            {
                yield return null;
            }
        }
        onFinished?.Invoke(interpreter);
    }

    /// <summary>
    /// Reads [x, y] or {"x": x, "y": y} as a Vector2.
    /// </summary>
    public static bool TryGetVector2(Value value, out Vector2 result)
    {
        result = Vector2.zero;
        if (value is ValList list && list.values.Count >= 2 && list.values[0] is ValNumber && list.values[1] is ValNumber)
        {
            result = new Vector2(list.values[0].FloatValue(), list.values[1].FloatValue());
            return true;
        }
        if (value is ValMap map && map.TryGetValue("x", out Value x) && map.TryGetValue("y", out Value y) && x is ValNumber && y is ValNumber)
        {
            result = new Vector2(x.FloatValue(), y.FloatValue());
            return true;
        }
        return false;
    }
}
