/*
 * An active charm that, on cast, spawns a networked flag at the aimed point and then goes on a
 * fixed cooldown. The server owns readiness through chance and coolDownTimer, and ticks the timer
 * only while not ready. It also writes estimatedRestoreChanceTime, a synced network-time stamp
 * from which clients compute their cooldown display.
 */
using UnityEngine;
using Mirror;
using FMODUnity;
using FMOD.Studio;

public class Charm_TheFlagOfCheer : Charm_Active
{
    [SyncVar] public float estimatedRestoreChanceTime;
    public int[] speedByLevel = new int[] { 10, 20, 30 };

    public Timer coolDownTimer = new Timer(30f);
    public int flagTime = 15;
    [Header("Flag")]
    public GameObject flagPrefab;
    public int effectRadius = 3;//몇 타일인지 계산하세요

    bool chance = true;

    public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
    {
        string value;
        if (showAllLevel == false)
        {
            value = speedByLevel.SafeRandomAccess<int>(LevelToIdx(level), ArrayExtensions.ERandomAccessType.Clamp).ToString();
        }
        else
        {
            value = speedByLevel.SafeRandomAccess<int>(0, ArrayExtensions.ERandomAccessType.Clamp).ToString() + "→" + speedByLevel.SafeRandomAccess<int>(maxLevel, ArrayExtensions.ERandomAccessType.Clamp).ToString();
        }
        return new Loc.KeywordValue[4]
        {
        new Loc.KeywordValue("TIME", flagTime.ToString()),
        new Loc.KeywordValue("COOLTIME", coolDownTimer.time.ToString("F1")),
        new Loc.KeywordValue("RADIUS", effectRadius.ToString()),
        new Loc.KeywordValue("SPEED", value, GetPositiveColor(virtualLevelOffset)),
        };
    }

    protected override void Update()
    {
        base.Update();
        if (isServer == false)
        {
            return;
        }

        // The timer advances only while on cooldown, and chance returns when the timer's Update
        // reports it finished.
        if (chance == false)
        {
            if (coolDownTimer.Update(Time.deltaTime))
            {
                chance = true;
            }
        }
    }

    public override float GetCooldownTime(out bool changeByLevel, int level, int virtualLevelOffset)
    {
        changeByLevel = false;
        return coolDownTimer.time;
    }

    public override float GetCooldownRatio()
    {
        if (isServer == true)
        {
            if (chance == false)
            {
                return 1 - coolDownTimer.Ratio;
            }
            else
            {
                return 0;
            }
        }
        else
        {
            // Clients divide the remaining seconds by the full cooldown. Restore at 100, now 85
            // and a cooldown of 30 give 0.5, clamped to the 0–1 range.
            return Mathf.Clamp01((float)(estimatedRestoreChanceTime - NetworkTime.time) / coolDownTimer.time);
        }
    }

    public override void CooldownDecrease(float ratio)
    {
        float addRatio = ratio;
        // addRatio keeps only the part that fits before the timer is full. Ratio 0.8 plus 0.3
        // leaves 0.2, so the synced estimate moves 0.2 × 30 = 6 seconds earlier.
        if (coolDownTimer.Ratio + ratio > 1f)
        {
            addRatio -= ((coolDownTimer.Ratio + ratio) - 1f);
        }
        coolDownTimer.Ratio += ratio;

        estimatedRestoreChanceTime -= (addRatio * coolDownTimer.time);
    }

    protected override void FireCastingServer(Vector3 aimedPosition, UnitAvatar aimedTarget)
    {
        base.FireCastingServer(aimedPosition, aimedTarget);
        SpawnFlag(aimedPosition);
    }

    void SpawnFlag(Vector3 pos)
    {
        // A cast while cooling spawns nothing, though the base casting step has already run.
        if (chance == false)
        {
            return;
        }
        chance = false;
        estimatedRestoreChanceTime = (float)(NetworkTime.time + coolDownTimer.time);

        // The flag is parented to the avatar's parent and spawned on the network. It is then given
        // its owner, duration, radius and the current level's speed.
        GameObject spawnedFlag = Instantiate(flagPrefab, pos, Quaternion.identity, NetworkAvatar.transform.parent);
        NetworkServer.Spawn(spawnedFlag);
        if (spawnedFlag.TryGetComponent<FlagOfCheer>(out FlagOfCheer flagOfCheer))
        {
            flagOfCheer.Initialize(NetworkAvatar, flagTime, effectRadius, speedByLevel.SafeRandomAccess<int>(CurrentLevelToIdx(), ArrayExtensions.ERandomAccessType.Clamp));
        }
    }
}
