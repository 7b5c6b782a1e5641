using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using HeathenEngineering.SteamworksIntegration;
using HeathenEngineering.SteamworksIntegration.API;
using Cysharp.Threading.Tasks;
using System.Linq.Expressions;

//전역 세이브 데이터
[Serializable]
public static class SaveManager
{
    /// <summary>
    /// Save lifecycle: None means idle, Saving means a background write is running, and
    /// SaveComplete means the write has finished but HandleSaveComplete has not yet run the end
    /// callbacks or queued save.
    /// </summary>
    public enum ESaveState
    {
        None,
        Saving,
        SaveComplete
    }


    //! [Migration] FixSkippedChapter5InvitePostLoad -> Save Manager Guard Key
    /// 캐릭터 5 초대장 건너뛰기 패치 실행 여부를 저장하는 키입니다.
    private const string MigrationFixSkippedChapter5InviteKey = "Migration_FixSkippedChapter5Invite_20260330";

    public static readonly int SaveVersion = 2;
    public static string defaultSlotName => "SLOT1";
    public static SaveData Current => current;
    public static SaveData CurrentRun => currentRun;
    public static ESaveState IsSaving { get; private set; } = ESaveState.None;
    /// <summary>
    /// Name of the slot that Load or CreateNew last bound, and an empty string after Release.
    /// LoadTMP and CreateNewTMP never change it.
    /// </summary>
    public static string Binded { get; set; } = "";


    public static Action OnSaveBegin = null;
    public static Action OnSaveEnd = null;
    static SaveData current = null;
    static SaveData currentRun = null;
    // ! [Migration] FixSkippedChapter5InvitePostLoad -> Invalid Chapter5 Switch Keys
    /// 초대장 이벤트 수락 전 잘못 생성된 Chapter5 전투/스킵 스위치 키 목록입니다.
    private static readonly string[] MigrationFixSkippedChapter5InviteSwitches = new string[]
    {
        "Chapter5DefeatBossQ",
        "Chapter5_Crack_ToriFirst",
        "Chapter5_Crack_ToriSecond",
        "Chapter5_Crack_ToriThird",
    };

    private static SaveData saveQueueCurrent = null;

    private static SaveData saveQueueCurrentRun = null;
    /// <summary>
    /// Binds the slot and replaces Current even when loading fails, so callers must check the
    /// result rather than rely on Current being null.
    /// </summary>
    public static bool Load(string fileName)
    {
        Binded = fileName;

        // The same constructor arguments are used in CreateNew. The run file below passes 1 in
        // place of 20.
        var loadData = new SaveData(true, ".sav", 20);
        bool success = loadData.Load(fileName);
        current = loadData;

        Debug.Log($"{fileName} 세이브 파일 불러오기 결과 : {success}");

        return success;
    }

    public static void CreateNew(string fileName)
    {
        Binded = fileName;

        var saveData = new SaveData(true, ".sav", 20);
        saveData.CreateNew(fileName);
        current = saveData;
        Debug.Log($"{fileName} 세이브 파일 새로 생성함");
    }

    /// <summary>
    /// The run file is stored beside the slot as fileName + "TMP", for example "SLOT1TMP".
    /// </summary>
    public static bool LoadTMP(string fileName)
    {
        var loadData = new SaveData(true, ".sav", 1);
        bool success = loadData.Load(fileName + "TMP");
        currentRun = loadData;

        Debug.Log($"{fileName}TMP 세이브 파일 불러오기 결과 : {success}");

        return success;
    }

    public static void CreateNewTMP(string fileName)
    {
        var saveData = new SaveData(true, ".sav", 1);
        saveData.CreateNew(fileName + "TMP");
        currentRun = saveData;
        Debug.Log($"{fileName}TMP 세이브 파일 새로 생성함");
    }

    /// <summary>
    /// Saves that are already queued are kept, so a save started after Release still writes the
    /// queued copies.
    /// </summary>
    public static void Release()
    {
        Binded = "";
        current = null;
        currentRun = null;
    }

    // ! [Migration] FixSkippedChapter5InvitePostLoad -> Post Load Save Fix Entry
    /// SaveManager 러너 바인딩 이후 호출되는 공용 저장 데이터 마이그레이션 진입점입니다.
    public static bool ApplyPostLoadSaveFixes()
    {
        if (Current == null || CurrentRun == null)
        {
            Debug.LogWarning($"{nameof(ApplyPostLoadSaveFixes)} skipped: save files are not fully loaded yet.");
            return false;
        }

        // The non-short-circuit |= makes the backfill run even when the Chapter 5 repair already
        // changed something.
        bool changed = FixSkippedChapter5InviteProgress(Current);
        changed |= BackfillMainDungeonPortalSwitch(Current);
        return changed;
    }

    // ! [Migration] WorldChapter4RestorationPort -> DestinySwitch_MainDungeonPortal backfill
    private static bool BackfillMainDungeonPortalSwitch(SaveData saveData)
    {
        if (saveData == null) return false;

        // Only run when the key is completely missing (data written before the restoration
        // port). Once written (even as false), this runs exactly once per save.
        const string switchKey = "DestinySwitch_MainDungeonPortal";
        if (saveData.ContainsKey(switchKey)) return false;

        bool townTreeOpen   = saveData.GetBool("DestinySwitch_EnableTowntreePortal", false);
        bool ch1Cleared     = saveData.GetBool("DestinySwitch_Chapter1Clear", false);
        // Saves that show no progress keep the key absent, so a later load can still backfill it
        // once either flag is set.
        if (!townTreeOpen && !ch1Cleared) return false; // new game — leave key absent so Ch1 fires normally

        saveData.SetBool(switchKey, true);
        Debug.LogWarning("[Save Migration] Backfilled DestinySwitch_MainDungeonPortal (already-progressed save, key was missing)");
        return true;
    }

    /// 캐릭터 5 초대장 진행도보다 앞선, 채식 상어 - 에코 전투 및 검은토리 초대장 이벤트를
    /// 수락하기도 전에 청소된 스위치 목록을 제거하고 다시 진행할 수 있도록 보정합니다.
    // ! [Migration] FixSkippedChapter5InvitePostLoad -> Chapter5 Invite Progress Repair
    private static bool FixSkippedChapter5InviteProgress(SaveData saveData)
    {
        if (saveData == null)
        {
            return false;
        }

        // The guard key is written only when at least one switch was reset. A save with nothing to
        // repair is therefore checked again on every load.
        if (saveData.GetBool(MigrationFixSkippedChapter5InviteKey, false))
        {
            return false;
        }

        bool isChapter5FindDestinyAllComplete = saveData.GetBool("DestinySwitch_Chapter4_FindDestiny_AllComplete", false);
        bool isChapter5Cleared = saveData.GetBool("DestinySwitch_Chapter4_Chapter4Cleared", false);
        int chapter4ClearCount = saveData.GetInt("Chapter4ClearCount", 0);

        if (!isChapter5FindDestinyAllComplete || isChapter5Cleared || chapter4ClearCount >= 1)
        {
            return false;
        }

        List<string> repairedSwitches = new List<string>();

        foreach (var switchName in MigrationFixSkippedChapter5InviteSwitches)
        {
            // Each listed name is stored with the "DestinySwitch_" prefix, for example
            // "DestinySwitch_Chapter5DefeatBossQ".
            string destinySwitchName = "DestinySwitch_" + switchName;

            if (saveData.GetBool(destinySwitchName, false))
            {
                saveData.SetBool(destinySwitchName, false);
                repairedSwitches.Add(switchName);
            }
        }

        if (repairedSwitches.Count == 0)
        {
            return false;
        }

        saveData.SetBool(MigrationFixSkippedChapter5InviteKey, true);

        Debug.LogWarning(
            "[Save Migration] Fixed invalid skipped Chapter 5 progress: " +
            string.Join(", ", repairedSwitches)
        );

        return true;
    }

    /// <summary>
    /// Copies the data on the calling thread, runs the OnSaveBegin callbacks, then writes on the
    /// thread pool. SaveManagerRunner polls IsSaving for SaveComplete and calls HandleSaveComplete to
    /// finish the cycle. With no arguments only the profile (Current) is written. Without useAsync the
    /// files are written on the calling thread before it returns.
    /// </summary>
    public static void Save(bool saveCurrent = true, bool saveCurrentRun = false, bool useAsync = true)
    {
        SaveManagerRunner.EnsureRunning();

        // While a save is running, only the newest request is kept. Each call overwrites the queue
        // with fresh copies of the parts it requests. An earlier queued main-slot copy is kept, and
        // the run part is set to null when it was not requested.
        if (IsSaving != ESaveState.None)
        {
            Debug.LogWarning("이미 저장이 진행되고 있으므로 세이브 대기열 생성");
            if (saveCurrent)
            {
                saveQueueCurrent = Current.Copy();
            }


            if (saveCurrentRun)
            {
                saveQueueCurrentRun = CurrentRun.Copy();
            }
            else
            {
                saveQueueCurrentRun = null;
            }


            return;
        }

        Debug.Log("SaveManager.Save");

        if (Current == null)
        {
            Debug.LogError("저장 시스템이 어떠한 세이브 파일과도 바인딩 되지 않았습니다.");
            return;
        }
        Debug.Log("저장 시작");
        // 파일 복사
        SaveData copiedCurrent;
        SaveData copiedCurrentRun;
        try
        {
            // A queued request wins over the live data. It passes copies that may be null, which
            // is fine because the write step only touches the parts that were asked for.
            if (saveQueueCurrent == null && saveQueueCurrentRun == null)
            {
                Debug.Log("저장 대기열 없음. 기존 세이브 할 내용 카피");
                copiedCurrent = Current.Copy();
                // The run copy is taken only when saveCurrentRun is true.
                copiedCurrentRun = saveCurrentRun ? CurrentRun.Copy() : null;
            }
            else
            {
                Debug.Log("저장 대기열 있음. 대기열 내용 받아옴");
                copiedCurrent = saveQueueCurrent;
                copiedCurrentRun = saveQueueCurrentRun;
                saveQueueCurrent = null;
                saveQueueCurrentRun = null;
            }
        }
        catch (Exception e)
        {
            Debug.LogError("Error Copy SaveData : " + e.Message);
            return;
        }
        // 콜백 호출
        try
        {
            foreach (var d in OnSaveBegin?.GetInvocationList() ?? Array.Empty<Delegate>())
            {
                // Each subscriber gets its own try, so one failing callback does not stop the
                // rest.
                try
                {
                    Action c = (Action)d; // 명시적으로 Action 형변환

                    c.Invoke();
                }
                catch (Exception e)
                {
                    Debug.LogError("OnSaveBegin 콜백 실행 중 오류 발생: " + e.Message);
                    Debug.LogError(e.StackTrace);
                }
            }
        }
        catch (Exception e)
        {
            Debug.LogError("Error OnSaveBegin Callback : " + e.Message);
        }

        // Set only after the copies exist. Requests made from here on are queued, not started.
        IsSaving = ESaveState.Saving;
        Func<UniTask> write = async () =>
        {
            Debug.Log("저장중..");
            try
            {
                if (saveCurrent) copiedCurrent.Save();
                if (saveCurrentRun) copiedCurrentRun.Save();

                Debug.Log("저장중..");
                await UniTask.Delay(500, true);

                // When a newer request was queued during the write, the backup is skipped, since
                // that request will write again.
                if (saveQueueCurrent == null && saveQueueCurrentRun == null)
                {
                    Debug.Log("백업 생성중..");
                    if (saveCurrent) copiedCurrent.CreateBackup();
                    if (saveCurrentRun) copiedCurrentRun.CreateBackup();
                    await UniTask.Delay(500, true);
                }
                else
                {
                    Debug.Log("백업 건너뜀. 사유 : 대기열에 있는 세이브 요청이 있음");
                }
            }
            catch (Exception e)
            {
                Debug.LogError("파일 저장 중 문제가 발생했습니다.");
                Debug.LogError(e);
                Debug.LogError(e.StackTrace);
            }

            // IsSaving is reset and callbacks run on the main thread, because HandleSaveComplete
            // invokes listeners that may touch Unity objects.
            await UniTask.SwitchToMainThread();
            // Set even when the write failed, so the queue never stalls.
            IsSaving = ESaveState.SaveComplete;
        };
        if (useAsync) UniTask.RunOnThreadPool(write).Forget();
        else write().Forget();
    }

    public static void HandleSaveComplete()
    {
        try
        {
            foreach (var d in OnSaveEnd?.GetInvocationList() ?? Array.Empty<Delegate>())
            {
                try
                {
                    Action c = (Action)d; // 명시적으로 Action 형변환

                    c.Invoke();
                }
                catch (Exception e)
                {
                    Debug.LogError("OnSaveEnd 콜백 실행 중 오류 발생: " + e.Message);
                    Debug.LogError(e.StackTrace);
                }
            }
        }
        catch (Exception e)
        {
            Debug.LogError("Error OnSaveEnd Callback : " + e.Message);
        }

        // Must return to None before the queued Save below, or that call would just queue itself
        // again.
        IsSaving = ESaveState.None;



        if (saveQueueCurrent == null && saveQueueCurrentRun == null)
        {
            Debug.Log("저장 완료");
            return;
        }

        Debug.Log("대기열 세이브 진행");
        // Passing the non-null flags makes Save pick up the queued copies, and it clears the queue
        // as it does so.
        Save(saveQueueCurrent != null, saveQueueCurrentRun != null);
    }
    /// <summary>
    /// Removes the slot file and the run file. With includeBackup, it also removes every "backup_"
    /// file for both. The run file's backups are removed only here.
    /// </summary>
    public static void DeleteSavedFile(string fileName, bool includeBackup)
    {
        // With includeBackup, this DeleteFile call already removes fileName + "backup_*.sav". The
        // first loop below finds only what is left.
        DeleteFile(fileName, includeBackup);
        DeleteFile(fileName + "TMP", includeBackup);

        if (includeBackup == true)
        {
            Debug.Log("백업파일 제거 시도");
            DirectoryInfo dir = new DirectoryInfo(SaveData.CommonPath);
            foreach (FileInfo file in dir.GetFiles(fileName + "backup_*.sav"))
            {
                Debug.LogWarning($"제거할 백업 파일명 : {file}");

                string filePath = file.FullName;
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }

            dir = new DirectoryInfo(SaveData.CommonPath);
            foreach (FileInfo file in dir.GetFiles(fileName + "TMPbackup_*.sav"))
            {
                Debug.LogWarning($"제거할 백업 파일명 : {file}");

                string filePath = file.FullName;
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
        }
    }
    public static void DeleteFile(string fileName, bool deleteAllBackups = false)
    {
        try
        {
            // 1. 현재 활성 세이브 파일 삭제 (save1.sav)
            string savePath = Path.Combine(SaveData.CommonPath, fileName + ".sav");
            Debug.Log("세이브 파일 제거 : " + savePath);

            if (File.Exists(savePath))
            {
                File.Delete(savePath);
            }

            // 2. 백업(진행도) 파일들 삭제
            if (deleteAllBackups == true)
            {
                Debug.Log("백업파일 제거 시도");
                var dir = new DirectoryInfo(SaveData.CommonPath);
                // Deletion order does not matter. The newest-first sort has no effect on the
                // result.
                foreach (var file in dir.GetFiles(fileName + "backup_*.sav").OrderByDescending(f => f.CreationTime))
                {
                    Debug.LogWarning($"제거할 백업 파일명 : {file}");

                    string filePath = file.FullName;
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }
                }
            }

            // 3. 스팀 클라우드(Remote Storage) 파일 삭제 (Save()에서 원격 저장했으므로 필수)
            if (SingletonObject.Find("SteamManager") != null && App.Initialized && RemoteStorage.Client.IsEnabled)
            {
                // 스팀은 파일 이름만으로 경로를 찾으므로 .sav 포함 필요 여부만 확인하면 됩니다.
                RemoteStorage.Client.FileDelete(fileName + ".sav");
            }
        }
        catch (Exception e)
        {
            Debug.LogError("Error attempting to delete backups: " + e.Message);
        }
    }
}
