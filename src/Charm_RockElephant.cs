/*
 * When cast and off cooldown, fires a short burst of stone bullets from around the owner toward
 * the nearest target. The server keeps the chance flag and coolDownTimer; clients work out the
 * cooldown display from the synced estimatedFireChanceTime. A dash that paid its cost cuts the
 * remaining cooldown. Bullet damage is CalculateDamage clamped to at least 1, and GetDamage scales
 * from the owner's DamageReduction stat.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using FMODUnity;
using Mirror;
using Color = UnityEngine.Color;
using Random = UnityEngine.Random;

public class Charm_RockElephant : Charm_Active, IAttackableCharm
{
    public string damageId = "Charm_RockElephant";
    public int[] damagePercentByLevel = new int[] { 70, 95, 125, 160, 200 };

    public Timer coolDownTimer = new Timer(15);
    public float coolDownReductionOnDash = 3f;

    bool chance = true;

    /// <summary>
    /// The server's estimate of when the charm is ready again, synced so clients can draw the
    /// cooldown without the timer.
    /// </summary>
    [SyncVar] public float estimatedFireChanceTime;

    [Header("StoneBullet")]
    public GameObject stoneBulletPrefab;
    public int defaultStoneBulletCount = 3;
    public int additionalStoneBulletCountByATKSpeed = 15;
    public float stoneBulletCreateRadius = 1.5f;

    public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
    {
        string s;

        if (!showAllLevel)
        {
            s = damagePercentByLevel.SafeRandomAccess(LevelToIdx(level)).ToString();
        }
        else
        {
            s = damagePercentByLevel.SafeRandomAccess(0) + "→" + damagePercentByLevel.SafeRandomAccess(maxLevel);
        }

        return new Loc.KeywordValue[] { new Loc.KeywordValue("PERCENT", s, GetPositiveColor(virtualLevelOffset)),
            new Loc.KeywordValue("COUNT", defaultStoneBulletCount.ToString()),
            new Loc.KeywordValue("ATKSPEED", additionalStoneBulletCountByATKSpeed.ToString()) };
    }

    protected override Loc.KeywordValue[] BuildActiveKeywords(int level, int virtualLevelOffset)
    {
        List<Loc.KeywordValue> keywords = new List<Loc.KeywordValue>(base.BuildActiveKeywords(level, virtualLevelOffset));

        keywords.Add(new Loc.KeywordValue("REDUCT", coolDownReductionOnDash.ToString("F1")));

        return keywords.ToArray();
    }

    protected override void OnConnected(int instanceID)
    {
        base.OnConnected(instanceID);

        // Hooked up on connection rather than on enable, so HandleDash checks IsEffectEnabled
        // itself.
        NetworkAvatar.OnDashServerside += HandleDash;
    }

    protected override void OnDisconnected()
    {
        base.OnDisconnected();

        NetworkAvatar.OnDashServerside -= HandleDash;
    }

    protected override void Update()
    {
        base.Update();

        // Only the server advances the cooldown; clients rely on estimatedFireChanceTime.
        if (isServer == false)
            return;

        if (chance == false && coolDownTimer.Update(Time.deltaTime))
        {
            chance = true;
        }
    }

    public override float GetCooldownTime(out bool changeByLevel, int level, int virtualLevelOffset)
    {
        changeByLevel = false;
        return coolDownTimer.time;
    }

    public override float GetCooldownRatio()
    {
        if (isServer)
        {
            if (chance == false)
            {
                return 1f - coolDownTimer.Ratio;
            }

            return 0f;
        }
        else
        {
            // Remaining seconds over the full cooldown: with 6 s left of 15 this gives 0.4, and a
            // passed deadline clamps to 0.
            return Mathf.Clamp01((float)(estimatedFireChanceTime - NetworkTime.time) / coolDownTimer.time);
        }
    }

    public override void CooldownDecrease(float ratio)
    {
        float diff = ratio;

        // The shift is trimmed to what the timer can still absorb: with Ratio 0.8 and ratio 0.3,
        // diff becomes 0.2, moving the estimate 0.2 × 15 = 3 s earlier.
        if (coolDownTimer.Ratio + ratio > 1)
            diff -= (coolDownTimer.Ratio + ratio) - 1;

        coolDownTimer.Ratio += ratio;
        estimatedFireChanceTime -= diff * coolDownTimer.time;
    }

    protected override void FireCastingServer(Vector3 aimedPosition, UnitAvatar aimedTarget)
    {
        base.FireCastingServer(aimedPosition, aimedTarget);
        SpawnFlag(aimedPosition);
    }

    void SpawnFlag(Vector3 pos)
    {
        // A cast during cooldown still runs the base casting but fires no bullets.
        if (!chance)
            return;

        chance = false;
        estimatedFireChanceTime = (float)(NetworkTime.time + coolDownTimer.time);

        float damage = CalculateDamage(this);
        damage = Mathf.Clamp(damage, 1, float.PositiveInfinity);

        // Integer division: AttackSpeed 40 with divisor 15 adds 2, for 5 bullets; a negative
        // AttackSpeed can lower the count, and the divisor must not be zero.
        int count = defaultStoneBulletCount + NetworkAvatar.GetCustomStat(ECustomStat.AttackSpeed) / additionalStoneBulletCountByATKSpeed;

        Vector3 targetPos = pos;
        // Aims at the target nearest the aimed point within 25, then at the one nearest the owner,
        // and otherwise at the aimed point itself.
        var search = PlayerInputController.SearchTargetNearestPoint(NetworkAvatar, pos, 25);
        
        if (search != null)
        {
            targetPos = search.transform.position;
        }
        else
        {
            search = PlayerInputController.SearchTargetNearestPoint(NetworkAvatar, NetworkAvatar.transform.position, 25);
            
            if (search != null)
            {
                targetPos = search.transform.position;
            }
        }
        
        StartCoroutine(FireStoneBulletCoroutine(damage, count, targetPos));
    }

    void HandleDash(Vector2 dashDir, bool isDashCostPaid)
    {
        if (IsEffectEnabled == false || !isDashCostPaid)
            return;

        if (chance == false)
        {
            coolDownTimer.AddTimer(coolDownReductionOnDash);
            // The estimate is moved by the same seconds so the client display stays in step with
            // the server timer.
            estimatedFireChanceTime -= coolDownReductionOnDash;
        }
    }

    IEnumerator FireStoneBulletCoroutine(float damage, float stoneBulletCount, Vector3 pos)
    {
        // A counter of 0 waits 0.05 s and rolls again, while 1 lets the next bullet fire in the
        // same frame, so bullets leave singly or in pairs.
        int rapidCounter = Random.Range(0, 2);
        Vector3 diff = pos - NetworkAvatar.transform.position;
        // The end point lies 3 units beyond the target along the owner-to-target line, one unit
        // down: a target 4 units right gives 7 right, 1 down.
        Vector3 targetPos = diff.normalized * (3 + diff.magnitude) + NetworkAvatar.transform.position + Vector3.down;

        for (int i = 0; i < stoneBulletCount; i++)
        {
            // Each bullet starts in a random direction, between 0.4 and stoneBulletCreateRadius
            // from the owner.
            Vector3 createPos = NetworkAvatar.transform.position + (Vector3)UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(0.4f, stoneBulletCreateRadius);

            var bullet = Bullet.Pool.Spawn(stoneBulletPrefab, createPos, true, EDamageFromType.None, damageId, damage, 1, 1f, owner: NetworkAvatar,
                targetTeam: NetworkAvatar.GetHostileFactionLayers(EDamageFromType.None), height: 0.9f,
                motionDataBegin: createPos,
                motionDataEnd: targetPos,
                elementalType: EDamageElementalType.Physical);

            if (rapidCounter == 0)
            {
                yield return new WaitForSeconds(0.05f);
                rapidCounter = Random.Range(0, 2);
            }
            else
            {
                rapidCounter--;
            }
        }
    }
    
    public float GetDamage(UnitAvatar avatar)
    {
        // Example: DamageReduction 50 at the 125% level gives 50 × 125 × 0.01 = 62.5.
        return avatar.GetCustomStat(ECustomStat.DamageReduction) * damagePercentByLevel.SafeRandomAccess(CurrentLevelToIdx()) * 0.01f;
    }
}
