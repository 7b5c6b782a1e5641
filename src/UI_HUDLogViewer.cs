using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// The game log at the corner of the HUD: every line the GameLogWriter writes, and lines spawned
/// directly. In the transparent (normal) state a line fades out after a while; while chatting all
/// lines show fully.
/// </summary>
public class UI_HUDLogViewer : UIBase
{
    public class LogLine
    {
        public string text;
        public Color color;
        public float spawnedTime;
        public TextMeshProUGUI textObject;
    }

    public TextMeshProUGUI logPrefab;
    public RectTransform logContent;
    public int maxLogCount = 50;
    public float logShowTime = 6f;
    public float logFadeTime = 1f;
    public CanvasGroup backgroundGroup;

    private readonly List<LogLine> logs = new List<LogLine>();
    private GameLogWriter subscribedWriter;
    private bool transparent = true;

    // The lines shown, oldest first (the start prints the new ones).
    public IReadOnlyList<LogLine> Logs => logs;

    private void OnDestroy()
    {
        if (subscribedWriter)
        {
            subscribedWriter.OnLogAdded -= SpawnLog;
            subscribedWriter = null;
        }
    }

    private void Update()
    {
        // The writer may be made after this viewer, or replaced; follow the current one.
        if (subscribedWriter != GameLogWriter.Instance)
        {
            if (subscribedWriter) subscribedWriter.OnLogAdded -= SpawnLog;
            subscribedWriter = GameLogWriter.Instance;
            if (subscribedWriter) subscribedWriter.OnLogAdded += SpawnLog;
        }

        float now = Time.unscaledTime;
        foreach (LogLine line in logs)
        {
            if (!line.textObject) continue;

            float alpha = 1f;
            if (transparent)
            {
                float age = now - line.spawnedTime;
                alpha = age <= logShowTime ? 1f : 1f - Mathf.Clamp01((age - logShowTime) / Mathf.Max(0.0001f, logFadeTime));
            }

            Color color = line.color;
            color.a *= alpha;
            line.textObject.color = color;
        }
    }

    public void SpawnLog(string text, Color color)
    {
        LogLine line = new LogLine
        {
            text = text ?? "",
            color = color,
            spawnedTime = Time.unscaledTime,
        };

        if (logPrefab)
        {
            line.textObject = Instantiate(logPrefab, logContent ? logContent : (RectTransform)transform);
            line.textObject.gameObject.SetActive(true);
            line.textObject.text = line.text;
            line.textObject.color = color;
        }

        logs.Add(line);

        while (logs.Count > Mathf.Max(1, maxLogCount))
        {
            if (logs[0].textObject)
            {
                Destroy(logs[0].textObject.gameObject);
            }
            logs.RemoveAt(0);
        }
    }

    /// <summary>
    /// Shows every kept line again, as if each had just been written.
    /// </summary>
    public void ShowAllLogs()
    {
        float now = Time.unscaledTime;
        foreach (LogLine line in logs)
        {
            line.spawnedTime = now;
        }
    }

    public void SetTransparency(bool value)
    {
        transparent = value;
        if (backgroundGroup)
        {
            backgroundGroup.alpha = value ? 0f : 1f;
        }
        if (!value)
        {
            ShowAllLogs();
        }
    }
}
