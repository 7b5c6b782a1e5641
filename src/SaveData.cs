using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using UnityEngine;
using HeathenEngineering.SteamworksIntegration.API;

/// <summary>
/// A key-value store bound to one file in <see cref="CommonPath"/>: "SLOT1" with extension ".sav" is
/// SLOT1.sav. The file is XML, one element per key (&lt;i&gt; int, &lt;l&gt; long, &lt;f&gt; float,
/// &lt;s&gt; string, &lt;b&gt; bool). Save files carry a checksum of their entries, and a file whose
/// checksum does not match fails to load; option files are plain.
/// </summary>
public class SaveData : ISaveData
{
    /// <summary>
    /// The folder that holds every save, backup and option file.
    /// </summary>
    public static string CommonPath => Application.persistentDataPath;

    /// <summary>
    /// The file name (without extension) that Load or CreateNew bound.
    /// </summary>
    public string BindedFileName { get; private set; } = "";

    /// <summary>
    /// While false, Save and CreateBackup write nothing (a run being deleted is not written back).
    /// </summary>
    public bool enableSave = true;

    private readonly bool useChecksum;
    private readonly string extension;
    private readonly int maxBackups;
    private readonly Dictionary<string, object> values = new Dictionary<string, object>();

    /// <param name="useChecksum">Write and verify the entries' checksum (save files; not options).</param>
    /// <param name="extension">File extension, with the dot.</param>
    /// <param name="maxBackups">Backups kept by CreateBackup; older ones are deleted.</param>
    public SaveData(bool useChecksum, string extension = ".xml", int maxBackups = 0)
    {
        this.useChecksum = useChecksum;
        this.extension = extension;
        this.maxBackups = maxBackups;
    }

    /// <summary>
    /// Whether the save slot file name.sav exists.
    /// </summary>
    public static bool Exists(string fileName)
    {
        return File.Exists(Path.Combine(CommonPath, fileName + ".sav"));
    }

    private string FilePath => Path.Combine(CommonPath, BindedFileName + extension);

    #region Values

    public int this[string key]
    {
        get => GetInt(key, 0);
        set => SetInt(key, value);
    }

    public bool ContainsKey(string key)
    {
        lock (values)
        {
            return values.ContainsKey(key);
        }
    }

    public bool HasKey(string key)
    {
        return ContainsKey(key);
    }

    private bool TryGet(string key, out object value)
    {
        lock (values)
        {
            return values.TryGetValue(key, out value);
        }
    }

    private void Set(string key, object value)
    {
        lock (values)
        {
            values[key] = value;
        }
    }

    public int GetInt(string key, int fallback = 0)
    {
        if (!TryGet(key, out object v))
        {
            return fallback;
        }
        switch (v)
        {
            case int i: return i;
            case long l: return (int)l;
            case float f: return (int)f;
            case bool b: return b ? 1 : 0;
            case string s: return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int p) ? p : fallback;
        }
        return fallback;
    }

    public long GetLong(string key, long fallback = 0)
    {
        if (!TryGet(key, out object v))
        {
            return fallback;
        }
        switch (v)
        {
            case long l: return l;
            case int i: return i;
            case float f: return (long)f;
            case bool b: return b ? 1 : 0;
            case string s: return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out long p) ? p : fallback;
        }
        return fallback;
    }

    public float GetFloat(string key, float fallback = 0f)
    {
        if (!TryGet(key, out object v))
        {
            return fallback;
        }
        switch (v)
        {
            case float f: return f;
            case int i: return i;
            case long l: return l;
            case bool b: return b ? 1f : 0f;
            case string s: return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float p) ? p : fallback;
        }
        return fallback;
    }

    public string GetString(string key, string fallback = "")
    {
        if (!TryGet(key, out object v) || v == null)
        {
            return fallback;
        }
        return v as string ?? ToText(v);
    }

    public bool GetBool(string key, bool fallback = false)
    {
        if (!TryGet(key, out object v))
        {
            return fallback;
        }
        switch (v)
        {
            case bool b: return b;
            case int i: return i != 0;
            case long l: return l != 0;
            case float f: return f != 0f;
            case string s: return bool.TryParse(s, out bool p) ? p : fallback;
        }
        return fallback;
    }

    public void SetInt(string key, int value) => Set(key, value);

    public void SetLong(string key, long value) => Set(key, value);

    public void SetFloat(string key, float value) => Set(key, value);

    public void SetString(string key, string value) => Set(key, value ?? "");

    public void SetBool(string key, bool value) => Set(key, value);

    #endregion

    #region Files

    /// <summary>
    /// Binds fileName and reads its file. False (with no values) when the file is missing, is
    /// not valid or fails its checksum.
    /// </summary>
    public bool Load(string fileName)
    {
        BindedFileName = fileName;
        lock (values)
        {
            values.Clear();
        }
        if (!File.Exists(FilePath))
        {
            return false;
        }
        try
        {
            return LoadFromString(File.ReadAllText(FilePath, Encoding.UTF8));
        }
        catch (Exception e)
        {
            Debug.LogError($"{FilePath} 읽기 실패 : {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// Replaces the values with those of a file's text. False, leaving no values, when the text
    /// is not a valid save or fails its checksum.
    /// </summary>
    public bool LoadFromString(string text)
    {
        var loaded = new Dictionary<string, object>();
        try
        {
            XElement root = XElement.Parse(text);
            foreach (XElement e in root.Elements())
            {
                string key = (string)e.Attribute("k");
                if (key == null)
                {
                    continue;
                }
                loaded[key] = FromText(e.Name.LocalName, e.Value);
            }
            if (useChecksum && (string)root.Attribute("checksum") != Checksum(loaded))
            {
                Debug.LogError("세이브 데이터 체크섬 불일치");
                lock (values)
                {
                    values.Clear();
                }
                return false;
            }
        }
        catch (Exception e)
        {
            Debug.LogError("세이브 데이터 해석 실패 : " + e.Message);
            lock (values)
            {
                values.Clear();
            }
            return false;
        }

        lock (values)
        {
            values.Clear();
            foreach (var kv in loaded)
            {
                values[kv.Key] = kv.Value;
            }
        }
        return true;
    }

    /// <summary>
    /// Binds fileName with no values and writes the empty file.
    /// </summary>
    public void CreateNew(string fileName)
    {
        BindedFileName = fileName;
        lock (values)
        {
            values.Clear();
        }
        Save();
    }

    /// <summary>
    /// Writes the values to the bound file (stamping "SaveDate"), through a temporary file so a
    /// failed write leaves the old file whole. Save files are also put in Steam Cloud.
    /// </summary>
    public void Save()
    {
        if (!enableSave || string.IsNullOrEmpty(BindedFileName))
        {
            return;
        }

        SetString("SaveDate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
        string text = SaveToString();

        Directory.CreateDirectory(CommonPath);
        string tempPath = FilePath + ".tmp";
        File.WriteAllText(tempPath, text, Encoding.UTF8);
        File.Move(tempPath, FilePath, true);

        if (useChecksum && SingletonObject.Find("SteamManager") != null && App.Initialized && RemoteStorage.Client.IsEnabled)
        {
            RemoteStorage.Client.FileWrite(BindedFileName + extension, text, Encoding.UTF8);
        }
    }

    /// <summary>
    /// Copies the bound file to "&lt;file&gt;backup_&lt;time&gt;&lt;ext&gt;" and deletes the oldest
    /// backups beyond the number this data keeps.
    /// </summary>
    public void CreateBackup()
    {
        if (!enableSave || maxBackups <= 0 || !File.Exists(FilePath))
        {
            return;
        }

        DateTime now = DateTime.Now;
        string stamp = now.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture);
        string backupPath = Path.Combine(CommonPath, BindedFileName + "backup_" + stamp + extension);
        File.Copy(FilePath, backupPath, true);
        // The copy takes the time it was made, and backups are kept newest first by that time (by name, a
        // "_DEVCOMMAND" backup of the same second would rank above this one).
        File.SetLastWriteTime(backupPath, now);

        var backups = new DirectoryInfo(CommonPath).GetFiles(BindedFileName + "backup_*" + extension)
            .OrderByDescending(f => f.LastWriteTime)
            .ToList();
        for (int i = maxBackups; i < backups.Count; i++)
        {
            backups[i].Delete();
        }
    }

    /// <summary>
    /// A separate copy with the same values, binding and settings.
    /// </summary>
    public SaveData Copy()
    {
        var copy = new SaveData(useChecksum, extension, maxBackups);
        copy.BindedFileName = BindedFileName;
        copy.enableSave = enableSave;
        lock (values)
        {
            foreach (var kv in values)
            {
                copy.values[kv.Key] = kv.Value;
            }
        }
        return copy;
    }

    private string SaveToString()
    {
        var root = new XElement("SaveData");
        Dictionary<string, object> snapshot;
        lock (values)
        {
            snapshot = new Dictionary<string, object>(values);
        }
        foreach (var kv in snapshot.OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            root.Add(new XElement(TypeTag(kv.Value), new XAttribute("k", kv.Key), ToText(kv.Value)));
        }
        if (useChecksum)
        {
            root.SetAttributeValue("checksum", Checksum(snapshot));
        }
        return root.ToString();
    }

    private static string Checksum(Dictionary<string, object> entries)
    {
        var sb = new StringBuilder();
        foreach (var kv in entries.OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            sb.Append(TypeTag(kv.Value)).Append('\u0001').Append(kv.Key).Append('\u0001').Append(ToText(kv.Value)).Append('\u0002');
        }
        using (var sha = SHA256.Create())
        {
            return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString())));
        }
    }

    private static string TypeTag(object v)
    {
        switch (v)
        {
            case int _: return "i";
            case long _: return "l";
            case float _: return "f";
            case bool _: return "b";
            default: return "s";
        }
    }

    private static string ToText(object v)
    {
        switch (v)
        {
            case int i: return i.ToString(CultureInfo.InvariantCulture);
            case long l: return l.ToString(CultureInfo.InvariantCulture);
            case float f: return f.ToString("R", CultureInfo.InvariantCulture);
            case bool b: return b ? "True" : "False";
            default: return v as string ?? "";
        }
    }

    private static object FromText(string tag, string text)
    {
        switch (tag)
        {
            case "i": return int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
            case "l": return long.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
            case "f": return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            case "b": return bool.Parse(text);
            default: return text;
        }
    }

    #endregion
}
