/*
 * Loads add-ons from the AddOns folder beside the game's data folder. LoadAll visits each
 * subfolder, and TryLoadMod runs one chain of steps for it: read the metadata, pick a DLL, load
 * the assembly, find a BratavexModBase subclass, then create and start it. Each step logs and
 * returns null on failure, so a broken folder is skipped and the rest still load. Only add-ons
 * that pass every step go into the shared static list. UnloadAll walks that list to call each
 * instance's UnloadMod, then empties it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Deserialized from metadata.json by JsonUtility, so the JSON keys must match these field names.
/// </summary>
[System.Serializable]
public class AddOnMetadata
{
    public string modName    = "";
    public string modVersion = "1.0.0";
    public string modAuthor  = "";
    /// <summary>
    /// Optional DLL file name relative to the add-on folder; left empty, the folder's DLLs are
    /// searched instead.
    /// </summary>
    public string dllFile    = "";
    /// <summary>
    /// Optional type name for the entry class, looked up with Assembly.GetType, so it must include
    /// the namespace.
    /// </summary>
    public string entryClass = "";
}

/// <summary>
/// Finds add-on folders next to the data folder, loads one DLL from each and starts its
/// BratavexModBase subclass.
/// </summary>
public static class AddOnLoader
{
    /// <summary>
    /// One entry per successfully started add-on, keeping its metadata, running instance, assembly
    /// and folder together.
    /// </summary>
    public class LoadedAddOn
    {
        public AddOnMetadata Metadata;
        public BratavexModBase  Instance;
        public Assembly      Assembly;
        public string        FolderPath;
    }

    private static readonly List<LoadedAddOn> _loadedMods = new List<LoadedAddOn>();
    /// <summary>
    /// Read-only view of the loaded list for other code; only LoadAll, TryLoadMod and UnloadAll
    /// change it.
    /// </summary>
    public  static IReadOnlyList<LoadedAddOn> LoadedMods  => _loadedMods;

    /// <summary>
    /// Resolves to a folder named AddOns in the parent of Application.dataPath, normalized to an
    /// absolute path.
    /// </summary>
    public static string AddOnsPath => Path.GetFullPath(Path.Combine(Application.dataPath, "..", "AddOns"));

    public static void LoadAll()
    {
        // Emptied first, so a repeated call rebuilds the list from the folders instead of
        // appending duplicates.
        _loadedMods.Clear();

        if (!Directory.Exists(AddOnsPath))
        {
            Debug.Log($"[AddOnLoader] AddOns 폴더 없음 — 모드 없이 시작. ({AddOnsPath})");
            return;
        }

        // Only direct subfolders count as add-ons; loose files in AddOns are ignored.
        var modFolders = Directory.GetDirectories(AddOnsPath);
        if (modFolders.Length == 0)
        {
            Debug.Log("[AddOnLoader] AddOns 폴더가 비어 있음.");
            return;
        }

        Debug.Log($"[AddOnLoader] {modFolders.Length}개 폴더 스캔 중...");
        foreach (var folder in modFolders)
            TryLoadMod(folder);

        // Logs loaded versus scanned, e.g. 3/4 when one folder failed a step.
        Debug.Log($"[AddOnLoader] 로드 완료: {_loadedMods.Count}/{modFolders.Length}개 모드 활성화.");
    }

    public static void UnloadAll()
    {
        foreach (var mod in _loadedMods)
        {
            // Each UnloadMod runs in its own try, so one failing add-on doesn't stop the others
            // from unloading.
            try
            {
                mod.Instance.UnloadMod();
                Debug.Log($"[AddOnLoader] 언로드: {mod.Metadata.modName}");
            }
            catch (System.Exception e)
            {
                Debug.LogError($"[AddOnLoader] '{mod.Metadata.modName}' 언로드 실패: {e}");
            }
        }
        // The list is emptied even if some unload calls threw.
        _loadedMods.Clear();
    }

    private static void TryLoadMod(string folderPath)
    {
        string folderName = Path.GetFileName(folderPath);

        // A null result means metadata.json existed but could not be read or parsed; a missing
        // file gives default metadata instead.
        var metadata = ReadMetadata(folderPath, folderName);
        if (metadata == null) return;

        string dllPath = ResolveDllPath(folderPath, metadata, folderName);
        if (dllPath == null) return;

        var assembly = LoadAssembly(dllPath, metadata.modName);
        if (assembly == null) return;

        var modType = FindModType(assembly, metadata);
        if (modType == null)
        {
            Debug.LogError($"[AddOnLoader] '{metadata.modName}' — BratavexModBase 구현 클래스를 찾을 수 없음.");
            return;
        }

        var instance = CreateAndLoad(modType, metadata);
        if (instance == null) return;

        // Added only after LoadMod returned without throwing, so the list holds started instances
        // only.
        _loadedMods.Add(new LoadedAddOn
        {
            Metadata   = metadata,
            Instance   = instance,
            Assembly   = assembly,
            FolderPath = folderPath
        });

        Debug.Log($"[AddOnLoader] ✓ '{metadata.modName}' v{metadata.modVersion} by {metadata.modAuthor}");
    }

    private static AddOnMetadata ReadMetadata(string folderPath, string folderName)
    {
        string metaPath = Path.Combine(folderPath, "metadata.json");
        if (!File.Exists(metaPath))
        {
            Debug.LogWarning($"[AddOnLoader] '{folderName}' — metadata.json 없음. 폴더 이름으로 진행.");
            // Without metadata.json, the folder name becomes modName and the other fields keep
            // their initial values.
            return new AddOnMetadata { modName = folderName };
        }

        try
        {
            // File read errors land in the same catch as parse errors.
            return JsonUtility.FromJson<AddOnMetadata>(File.ReadAllText(metaPath));
        }
        catch (System.Exception e)
        {
            Debug.LogError($"[AddOnLoader] '{folderName}' — metadata.json 파싱 실패: {e.Message}");
            return null;
        }
    }

    private static string ResolveDllPath(string folderPath, AddOnMetadata metadata, string folderName)
    {
        string dllPath;

        if (!string.IsNullOrEmpty(metadata.dllFile))
        {
            // An explicit dllFile is combined with the folder path and must then exist on disk.
            dllPath = Path.Combine(folderPath, metadata.dllFile);
        }
        else
        {
            // Without dllFile, any .dll directly in the folder qualifies; with several, whichever
            // GetFiles returns first is used and a warning names it.
            var files = Directory.GetFiles(folderPath, "*.dll");
            if (files.Length == 0)
            {
                Debug.LogWarning($"[AddOnLoader] '{metadata.modName}' — .dll 파일 없음. ({folderName})");
                return null;
            }
            if (files.Length > 1)
                Debug.LogWarning($"[AddOnLoader] '{metadata.modName}' — .dll 여러 개 발견, 첫 번째 사용: {Path.GetFileName(files[0])}");
            dllPath = files[0];
        }

        if (!File.Exists(dllPath))
        {
            Debug.LogError($"[AddOnLoader] '{metadata.modName}' — DLL 없음: {dllPath}");
            return null;
        }

        return dllPath;
    }

    private static Assembly LoadAssembly(string dllPath, string modName)
    {
        try
        {
            // LoadFrom errors are logged with the mod name and turn into null, which ends
            // TryLoadMod for this folder.
            return Assembly.LoadFrom(dllPath);
        }
        catch (System.Exception e)
        {
            Debug.LogError($"[AddOnLoader] '{modName}' — DLL 로드 실패: {e.Message}");
            return null;
        }
    }

    private static System.Type FindModType(Assembly assembly, AddOnMetadata metadata)
    {
        if (!string.IsNullOrEmpty(metadata.entryClass))
        {
            // Assembly.GetType returns null for an unknown name rather than throwing, which sends
            // control to the fallback search.
            var type = assembly.GetType(metadata.entryClass);
            // An entryClass that is missing or not an BratavexModBase subclass falls back to
            // automatic search instead of failing.
            if (type != null && type.IsSubclassOf(typeof(BratavexModBase)))
                return type;

            Debug.LogWarning($"[AddOnLoader] '{metadata.modName}' — entryClass '{metadata.entryClass}' 없음. 자동 탐색.");
        }

        // GetTypes can throw if some types in the assembly cannot load; the types that did load are
        // still searched.
        System.Type[] types;
        try
        {
            types = assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException e)
        {
            types = e.Types.Where(t => t != null).ToArray();
        }
        // The automatic search takes the first concrete subclass in GetTypes order; IsSubclassOf
        // excludes BratavexModBase itself.
        return types.FirstOrDefault(t => t.IsSubclassOf(typeof(BratavexModBase)) && !t.IsAbstract);
    }

    private static BratavexModBase CreateAndLoad(System.Type modType, AddOnMetadata metadata)
    {
        try
        {
            // CreateInstance needs a parameterless constructor. Its failure, a failed cast, or an
            // exception from OnModLoaded inside LoadMod all land in the catch, and the add-on is
            // not recorded.
            var instance = (BratavexModBase)System.Activator.CreateInstance(modType);
            // Only name, version and author are passed on; dllFile and entryClass stay with the
            // loader.
            instance.LoadMod(new BratavexModBase.Metadata
            {
                modName    = metadata.modName,
                modVersion = metadata.modVersion,
                modAuthor  = metadata.modAuthor
            });
            return instance;
        }
        catch (System.Exception e)
        {
            Debug.LogError($"[AddOnLoader] '{metadata.modName}' — 초기화 실패: {e}");
            return null;
        }
    }
}
