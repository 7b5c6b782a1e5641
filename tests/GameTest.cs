using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

// The engine's state is static: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test starts from an empty engine and leaves one behind; errors the game logs are collected.
/// </summary>
public abstract class GameTest : IDisposable
{
    protected readonly List<string> errors = new List<string>();

    protected GameTest()
    {
        EngineLoop.Reset();
        Application.logMessageReceived += OnLog;
    }

    public virtual void Dispose()
    {
        Application.logMessageReceived -= OnLog;
        // A save still writing finishes first, or the next test would find it pending forever; so does a
        // save that a panel closing at the reset starts.
        SettleSaves();
        EngineLoop.Reset();
        if (SaveManager.IsSaving != SaveManager.ESaveState.None)
        {
            SettleSaves();
            EngineLoop.Reset();
        }
    }

    static void SettleSaves()
    {
        for (int i = 0; i < 600 && SaveManager.IsSaving != SaveManager.ESaveState.None; i++)
        {
            SaveManagerRunner.EnsureRunning();
            System.Threading.Thread.Sleep(1);
            Tick();
        }
    }

    void OnLog(string condition, string stackTrace, LogType type)
    {
        if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert)
        {
            errors.Add(condition);
        }
    }

    protected static void Tick(int frames = 1)
    {
        EngineLoop.Tick(frames, 1f / 60f);
    }
}
