/*
 * Builds stacks on the server whenever the owner spends MP, and turns them into a MAX_MP status
 * whose value is the stack count. Each MP use while the cooldown timer is ready adds one stack up
 * to the level's cap, restarts the timer, plays an effect on clients and updates the HUD.
 * UpdateStatus removes the previous status before creating a new one, so at most one instance is
 * applied. The stack count is saved per item instance in the current run's save and reset to zero
 * on disconnect.
 */
using Mirror;
using UnityEngine;

public class Charm_WaterBag : Charm_Basic
{
    /// <summary>
    /// Stacks earned so far; after a level drop this can exceed the current cap, and UpdateStatus
    /// then clamps the applied value.
    /// </summary>
    int currentStack = 0;

    [Header("MaxMP Buffs")]
    public int[] mpStackByLevel = { 10, 22, 35 };
    /// <summary>
    /// Minimum time in seconds between stack gains.
    /// </summary>
    public Timer coolTime = new Timer(5f, true);
    public GameObject fxPrefab;

    StatusInstance instance;

    public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
    {
        string statusStr;
        if(!showAllLevel)
            statusStr = mpStackByLevel.SafeRandomAccess(LevelToIdx(level)).ToString("0.#");
        else
            statusStr = mpStackByLevel.SafeRandomAccess(0).ToString("0.#") + "→" + mpStackByLevel.SafeRandomAccess(maxLevel).ToString();

        return new Loc.KeywordValue[]
        {
            new Loc.KeywordValue("MP", statusStr, GetPositiveColor(virtualLevelOffset))
        };
    }

    protected override void OnUpdate()
    {
        base.OnUpdate();

        if(isServer)
        {
            // update hud
            if (!coolTime.Check())
                coolTime.AddTimer(Time.deltaTime);

            NetworkAvatar.SetEffectHUDFillAmount(GetCharmHUDID(), 1.0f - coolTime.Ratio);
        }
    }

    protected override void OnConnected(int instanceID)
    {
        base.OnConnected(instanceID);
        // Starting the ratio at full leaves the HUD fill at zero after connecting.
        coolTime.Ratio = 1.0f;
    }

    protected override void OnDisconnected()
    {
        base.OnDisconnected();

        // A stack of zero makes UpdateStatus remove the applied status without creating a new one.
        currentStack = 0;
        UpdateStatus();
    }

    protected override void OnEnabledEffect()
    {
        base.OnEnabledEffect();
        NetworkAvatar.OnMpUsedServerside += OnMpChangedServerside;

        // Shows the current count right away and reapplies the status for it.
        NetworkAvatar.SetEffectHUDValue(GetCharmHUDID(), currentStack.ToString());
        UpdateStatus();
    }

    protected override void OnDisabledEffect()
    {
        base.OnDisabledEffect();
        NetworkAvatar.OnMpUsedServerside -= OnMpChangedServerside;

        // Only the status is removed; currentStack is kept, so re-enabling restores the same
        // value.
        if (instance != null)
        {
            instance.RemoveStatus();
            instance.ClearTarget();
        }
    }

    protected override void OnUpdatedLevel(int oldLevel, int newLevel)
    {
        base.OnUpdatedLevel(oldLevel, newLevel);
        UpdateStatus();
    }

    public override void SaveItemOnServer(ISaveData saveData)
    {
        base.SaveItemOnServer(saveData);
        // The key includes the item's instance ID, so several of these charms keep separate
        // counts.
        saveData.SetInt($"CharmSaveData_WaterBag_{Item.InstanceID}_Stack", currentStack);
    }

    public override void LoadItemOnServer(ISaveData saveData)
    {
        base.LoadItemOnServer(saveData);
        // A missing key loads as zero stacks.
        currentStack = saveData.GetInt($"CharmSaveData_WaterBag_{Item.InstanceID}_Stack", 0);
    }

    private void OnMpChangedServerside(int value)
    {
        if (NetworkAvatar.IsDead)
            return;

        // Non-positive values add no stack.
        if (value <= 0)
            return;

        if (!coolTime.Check())
            return;

        int availStackMax = mpStackByLevel.SafeRandomAccess(CurrentLevelToIdx());

        // At the cap no stack is added and the timer is not restarted, but the count is still
        // saved and the status refreshed. Example: with a cap of 10 and 9 stacks, the next use
        // makes 10 and restarts the cooldown.
        if(currentStack < availStackMax)
        {
            currentStack++;
            RpcCreateFx();
            NetworkAvatar.SetEffectHUDValue(GetCharmHUDID(), currentStack.ToString());
            NetworkAvatar.SetEffectHUDFlash(GetCharmHUDID());

            coolTime.Ratio = 0;
        }

        SaveItemOnServer(SaveManager.CurrentRun);
        UpdateStatus();
    }

    private void UpdateStatus()
    {
        if(instance != null)
        {
            instance.RemoveStatus();
            instance.ClearTarget();
            instance = null;
        }

        if(currentStack <= 0)
        {
            return;
        }

        int availStackMax = mpStackByLevel.SafeRandomAccess(CurrentLevelToIdx());
        // The clamp keeps the status within the current cap: 35 saved stacks under a cap of 22
        // apply 22.
        int appliedStack = Mathf.Clamp(currentStack, 0, availStackMax);
        instance = StatusDatabase.CreateStatusEntity("MAX_MP", appliedStack);
        instance.SetTarget(NetworkAvatar);
        instance.ApplyStatus(true);
    }

    [ClientRpc]
    private void RpcCreateFx()
    {
        if(fxPrefab)
        {
            // Spawns the effect at a random point within 0.5 units of the owner on each client.
            SpriteFx.Pool.Spawn(fxPrefab, NetworkAvatar.transform.position + (Vector3)UnityEngine.Random.insideUnitCircle * 0.5f);
        }
    }
}
