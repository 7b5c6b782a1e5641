using UnityEngine;

/// <summary>
/// Unlocks a costume when the profile reaches a goal: the int (or bool) save value conditionKey
/// reaches conditionValue. With countInSession only the growth since the session began counts
/// (e.g. kills within one run). Entities are prefabs under Resources/CostumeUnlock; CombatManager
/// makes a copy for the local player and checks it periodically, or only on a clear when
/// checkOnClear is set.
/// </summary>
public class CostumeUnlockEntity : MonoBehaviour
{
    public CostumeEntity unlockCostume;
    public bool checkOnClear;

    [Header("Condition")]
    public string conditionKey = "";
    public int conditionValue = 1;
    public bool countInSession;

    public bool isUnlocked { get; private set; }

    private PlayerSpawner target;
    private int sessionBaseline;

    private string UnlockSaveKey => "Costume_Unlocked_" + unlockCostume.id;

    public void SetTarget(PlayerSpawner spawner)
    {
        target = spawner;
        isUnlocked = SaveManager.Current != null && SaveManager.Current.GetBool(UnlockSaveKey, false);
        ResetSession();
    }

    public void ClearTarget()
    {
        target = null;
    }

    /// <summary>
    /// Starts counting a session goal from the current value.
    /// </summary>
    public void ResetSession()
    {
        sessionBaseline = CurrentValue();
    }

    /// <summary>
    /// Unlocks the costume once the goal is reached.
    /// </summary>
    public void UpdateCheck()
    {
        if (isUnlocked || !target || string.IsNullOrEmpty(conditionKey))
        {
            return;
        }

        int progress = CurrentValue() - (countInSession ? sessionBaseline : 0);
        if (progress >= conditionValue)
        {
            Unlock();
        }
    }

    /// <summary>
    /// Marks the costume unlocked in the profile and in CostumeDatabase.
    /// </summary>
    public void Unlock()
    {
        if (isUnlocked || SaveManager.Current == null)
        {
            return;
        }
        isUnlocked = true;
        SaveManager.Current.SetBool(UnlockSaveKey, true);
        CostumeDatabase.UnlockCostume(unlockCostume.id);
        Debug.Log($"코스튬 해금 : {unlockCostume.id}");
    }

    private int CurrentValue()
    {
        if (SaveManager.Current == null || string.IsNullOrEmpty(conditionKey))
        {
            return 0;
        }
        return SaveManager.Current.GetInt(conditionKey, 0);
    }
}
