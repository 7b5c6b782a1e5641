/// <summary>
/// Key-value save store: typed getters that each take a fallback, matching typed setters, a key
/// check, and calls to save and to create a backup.
/// </summary>
public interface ISaveData
{
    float GetFloat(string key, float fallback);
    int GetInt(string key, int fallback);
    long GetLong(string key, long fallback);
    string GetString(string key, string fallback);
    bool GetBool(string key, bool fallback);
    void SetFloat(string key, float value);
    void SetInt(string key, int value);
    void SetLong(string key, long value);
    void SetString(string key, string value);
    void SetBool(string key, bool value);
    bool ContainsKey(string key);
    void Save();
    void CreateBackup();
}
