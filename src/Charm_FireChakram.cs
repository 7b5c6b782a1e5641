/*
 * Drives a ring of chakram objects that orbit the owning avatar, damage hostile units they touch
 * and may apply a debuff. On the server, OnUpdate advances the synced angle and orbit radius. It
 * then tests each chakram's position for overlaps and keeps a short per-target cooldown list.
 * Clients run Update_Client, which places the chakrams from a locally advanced angle that is
 * steered toward the synced one. Changing the synced chakram count rebuilds the chakrams list
 * through its hook, and both update paths read that same list. BuildKeywords turns the per-level
 * tables into tooltip values.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using FMOD.Studio;
using FMODUnity;
using Mirror;
using UnityEngine;
using System.Runtime.InteropServices;
using Random = UnityEngine.Random;

public class Charm_FireChakram : Charm_Basic, IAttackableCharm
{
    #region Angle
    [Header("Angle")]
    [SyncVar] public float angle;

    public float Networkangle
    {
        get => angle;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref angle, 512uL, null);
    }

    [SyncVar] public float orbitRadius = 2;

    public float NetworkorbitRadius
    {
        get => orbitRadius;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref orbitRadius, 1024uL, null);
    }

    /// <summary>
    /// Local copies used only for drawing; Update_Client eases them toward the synced angle and
    /// radius so the ring moves smoothly between network updates.
    /// </summary>
    float clientAngle = 0;
    float clientOrbitRadius = 2;
    public float angleSpeed = 300;
    #endregion

    #region Attack
    [Header("Attack")]
    public int[] bulletCountByLevel = new int[] { };
    public int[] damagePercentByLevel = new int[] { 50, 50, 80, 80, 110 };
    public string damageId = "Charm_Chakram";
    public float charkramAttackRadius = 0.25f;
    /// <summary>
    /// The hook rebuilds the chakram objects whenever this count changes, so the count alone
    /// decides how many orbit.
    /// </summary>
    [SyncVar(hook = nameof(OnCurrentChakramCountChanged))]
    public int currentChakramCount;

    public int NetworkcurrentChakramCount
    {
        get => currentChakramCount;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref currentChakramCount, 2048uL, OnCurrentChakramCountChanged);
    }

    public GameObject slashFxPrefab;
    public EventReference slashSoundEvent;

    
    /// <summary>
    /// Shared by every instance and reused on each overlap query, so at most 10 colliders are seen
    /// per chakram per frame.
    /// </summary>
    static Collider2D[] cachedHits = new Collider2D[10];
    List<GameObject> chakrams = new();
    #endregion

    #region Debuff
    [Header("Debuff")]
    public int[] debuffPercentByLevel = new int[] { 0, 5, 10, 15, 25 };
    #endregion

    [Header("Visual")]
    public GameObject chakramPrefab;
    public CharacterDebuff debuffPrefab;

    PlayerAvatar playerAvatar;

    /// <summary>
    /// Each entry blocks one chakram from hitting one target again until its timer passes 0.24
    /// seconds; OnUpdate adds and expires the entries.
    /// </summary>
    List<Attacked> attackedList = new();
    class Attacked
    {
        public float timer;
        public CombatBehaviour combatBehaviour;
        /// <summary>
        /// Index into chakrams, so different chakrams can each hit the same target within the
        /// cooldown.
        /// </summary>
        public int chakramIndex;
    }

    public int staggeringLevel = 1;
    public float externalForcePower = 1f;
    private void Awake()
    {
        // Subscribed for the object's lifetime; OnDestroy removes it, guarding against the options
        // singleton already being gone.
        OptionsBinding.Instance.OnOptionsChanged += OnOptionsChanged;
    }

    private void OnDestroy()
    {
        if (OptionsBinding.Instance)
        {
            OptionsBinding.Instance.OnOptionsChanged -= OnOptionsChanged;
        }
    }

    /// <summary>
    /// Scales the LightningDamage stat by the level's percent, then adds ENHANCEDCHAKRAM as an
    /// extra percent of that result; for example, a stat of 40 at 80 percent gives 32, and
    /// ENHANCEDCHAKRAM 25 raises that to 40.
    /// </summary>
    public float GetDamage(UnitAvatar avatar)
    {

        float damageResult = avatar.GetCustomStat(ECustomStat.LightningDamage) * damagePercentByLevel.SafeRandomAccess(CurrentLevelToIdx(), ArrayExtensions.ERandomAccessType.Clamp) / 100f;

        if (avatar.GetCustomStatUnsafe("ENHANCEDCHAKRAM") > 0)
        {
            damageResult += damageResult * avatar.GetCustomStatUnsafe("ENHANCEDCHAKRAM") / 100f;
        }

        return damageResult;
    }

    protected override void OnUpdate()
    {
        base.OnUpdate();

        float speed = angleSpeed;

        

        // The ATKSPDCHAKRAM stat only switches the bonus on, while ATTACKSPEED sets its size;
        // ATTACKSPEED 50 turns 300 degrees per second into 450.
        if (NetworkAvatar && NetworkAvatar.GetCustomStatUnsafe("ATKSPDCHAKRAM") > 0)
        {
            speed = speed + speed * NetworkAvatar.GetCustomStatUnsafe("ATTACKSPEED") / 100f;
        }

        Networkangle = angle + Time.deltaTime * speed;
        // 1440 is a multiple of 720, the period of the radius sine below, so subtracting it causes
        // no jump in radius.
        if (angle > 1440)
        {
            Networkangle -= 1440;
        }

        bool hasHomingChakram = false;
        if (NetworkAvatar && NetworkAvatar.GetCustomStatUnsafe("HOMINGCHAKRAM") > 0)
        {
            hasHomingChakram = true;
        }

        if (hasHomingChakram == false)
        {
            // Sine of half the angle swings the radius between 0.5 and 2.0; an angle of 180 gives
            // 2.0 and an angle of 540 gives 0.5.
            NetworkorbitRadius = (Mathf.Sin(angle * Mathf.Deg2Rad * 0.5f) + 1) * 0.75f + 0.5f;
        }
        else
        {
            Vector2 aimedPosition;
            if (playerAvatar && playerAvatar.autoAimedTarget)
            {
                aimedPosition = playerAvatar.autoAimedTarget.transform.position;
            }
            else
            {
                aimedPosition = playerAvatar.AimedPosition;
            }
            Vector2 dir = aimedPosition - (Vector2)NetworkAvatar.transform.position;
            float min = 1f;
            // The target distance is clamped to between 1 and 7 units, and the radius closes 5
            // times delta of the gap per frame; radius 2, target 6 away and a 0.02 s frame give 2
            // + 4 × 0.1 = 2.4.
            float distance = Mathf.Clamp(dir.magnitude, min, 7)- orbitRadius;

            NetworkorbitRadius = orbitRadius + distance * Time.deltaTime * 5;
        }

        // Zero when there is no avatar, but the hit loop below only runs when an avatar exists.
        long factionLayer = NetworkAvatar ? RuntimeFactionManager.Instance.FindFactionLayer(NetworkAvatar.faction) : 0;

        if (NetworkAvatar && !NetworkAvatar.IsDead && IsEffectEnabled)
        {
            for (int i = 0; i < chakrams.Count; i++)
            {

                Vector2 pos = (Vector2)chakrams[i].transform.position;
                // Each chakram's current transform is used, so the hits follow wherever the
                // objects were last placed.
                int hitsCount = BratavexPhysics2D.OverlapCircle(pos, charkramAttackRadius, cachedHits, CombatManager.Topdown1FLayerMask);
                for (int colIdx = 0; colIdx < hitsCount; colIdx++)
                {
                    if (cachedHits[colIdx] == null)
                    {
                        continue;
                    }

                    if (cachedHits[colIdx].TryGetComponent(out Hitbox hitbox) == false)
                    {
                        continue;
                    }

                    CombatBehaviour cb = hitbox.GetCombatBehaviour(0);
                    if (cb == null)
                    {
                        continue;
                    }

                    bool skip = false;
                    foreach (Attacked attacked in attackedList)
                    {
                        if (attacked.combatBehaviour == cb && attacked.chakramIndex == i)
                        {
                            skip = true;
                            break;
                        }
                    }
                    if (skip)
                    {
                        continue;
                    }

                    // Only unit targets are checked for death and hostility; other combat
                    // behaviours found on a hitbox are damaged without these checks.
                    if (cb is UnitAvatar targetUnitInSafeGuard)
                    {
                        if (targetUnitInSafeGuard.IsDead)
                        {
                            continue;
                        }
                        if ((targetUnitInSafeGuard.GetHostileFactionLayers(EDamageFromType.None) & factionLayer) == 0)
                        {
                            continue;
                        }
                    }


                    float damage = CalculateDamage(this);
                    DamageInstance damageInstance = DamageInstance.GetDamage(
                        NetworkAvatar,
                        damageId,
                        pos,
                        NetworkAvatar.GetHostileFactionLayers(EDamageFromType.None),
                        damage,
                        EDamageType.Projectile,
                        EDamageFromType.None,
                        Vector2.zero,
                        0,
                        0);
                    damageInstance.elementalType = EDamageElementalType.Lightning;
                    // Damage is applied whatever the result, but the hit effect is only sent to
                    // clients on Success.
                    EApplyDamageResult result = cb.ApplyDamage(damageInstance);

                    if (result == EApplyDamageResult.Success)
                    {
                        RpcHit(pos, (int)cb.BodyMaterial);
                    }

                    if (cb is UnitAvatar unit)
                    {
                        // Random.Range with ints returns 0 to 99, so an entry of 25 gives a 25
                        // percent chance and an entry of 0 never applies the debuff.
                        int debuffProb = debuffPercentByLevel.SafeRandomAccess(CurrentLevelToIdx(), ArrayExtensions.ERandomAccessType.Clamp);
                        if (Random.Range(0, 100) < debuffProb)
                        {
                            unit.ApplyDebuff(debuffPrefab, NetworkAvatar);
                        }
                    }

                    // Recorded even when the damage did not succeed, so a failed target also waits
                    // out the cooldown before this chakram tries it again.
                    attackedList.Add(new()
                    {
                        timer = 0,
                        combatBehaviour = cb,
                        chakramIndex = i
                    });
                }
            }
        }

        for (int i = 0; i < attackedList.Count; i++)
        {
            attackedList[i].timer += Time.deltaTime;
            // Entries also expire when the target is destroyed; RemoveAt(i--) keeps the loop from
            // skipping the next entry.
            if (attackedList[i].combatBehaviour == null || attackedList[i].timer > 0.24f)
            {
                attackedList.RemoveAt(i--);
            }
        }
    }

    protected override void Update_Client()
    {
        base.Update_Client();

        if (NetworkAvatar)
        {
            float speed = angleSpeed;
            if (NetworkAvatar.GetCustomStatUnsafe("ATKSPDCHAKRAM") > 0)
            {
                speed = speed + speed * NetworkAvatar.GetCustomStatUnsafe("ATTACKSPEED") / 100f;
            }
            // Advances with the same speed rule as OnUpdate so the local angle tracks the server's
            // rate between updates.
            clientAngle += Time.deltaTime * speed;
            if (clientAngle > 1440)
            {
                clientAngle -= 1440;
            }

            float deltaAngle = Mathf.DeltaAngle(clientAngle, angle);
            if (deltaAngle > 720)
            {
                deltaAngle -= 1440;
            }
            else if (deltaAngle < -720)
            {
                deltaAngle += 1440;
            }
            // Moves the local angle 5 × delta of the remaining gap toward the synced angle, so
            // errors decay instead of snapping.
            clientAngle += deltaAngle * Time.deltaTime * 5;
            clientOrbitRadius = Mathf.Lerp(clientOrbitRadius, orbitRadius, Time.deltaTime * 20);

            // Chakrams are spread evenly around the circle, for example 120 degrees apart for
            // three. With no chakrams the loop does not run.
            float deltaDeg = 360f / chakrams.Count;
            for (int i = 0; i < chakrams.Count; i++)
            {
                float deg = deltaDeg * i;

                GameObject chakram = chakrams[i];
                if (chakram)
                {
                    chakram.transform.position = NetworkAvatar.transform.position +
                            new Vector3(
                                Mathf.Cos((clientAngle + deg) * Mathf.Deg2Rad) * clientOrbitRadius,
                                Mathf.Sin((clientAngle + deg) * Mathf.Deg2Rad) * clientOrbitRadius,
                                0
                                );
                }
            }
        }
    }

    /// <summary>
    /// In single-level mode values come from LevelToIdx(level). In all-level mode they show index 0
    /// and index maxLevel joined by an arrow.
    /// </summary>
    public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
    {
        string countStr;
        if (showAllLevel == false)
        {
            countStr = bulletCountByLevel.SafeRandomAccess(LevelToIdx(level), ArrayExtensions.ERandomAccessType.Clamp).ToString();
        }
        else
        {
            countStr = bulletCountByLevel.SafeRandomAccess(0, ArrayExtensions.ERandomAccessType.Clamp).ToString()
               + "→" + bulletCountByLevel.SafeRandomAccess(maxLevel, ArrayExtensions.ERandomAccessType.Clamp).ToString();
        }

        string damageStr;
        string percentStr;
        string debuffStr;
        if (showAllLevel == false)
        {
            percentStr = damagePercentByLevel.SafeRandomAccess(LevelToIdx(level), ArrayExtensions.ERandomAccessType.Clamp).ToString();
        }
        else
        {
            string a = damagePercentByLevel.SafeRandomAccess(0, ArrayExtensions.ERandomAccessType.Clamp).ToString();
            string b = damagePercentByLevel.SafeRandomAccess(maxLevel, ArrayExtensions.ERandomAccessType.Clamp).ToString();
            percentStr = a + "→" + b;
        }

        if (avatar && !ignoreAvatarStatus)
        {
            if (showAllLevel == false)
            {
                float multiplyResult = avatar.GetCustomStat(ECustomStat.LightningDamage) * (damagePercentByLevel.SafeRandomAccess(LevelToIdx(level), ArrayExtensions.ERandomAccessType.Clamp) / 100f);
                damageStr = multiplyResult.ToString("#");
                int currentCount = bulletCountByLevel.SafeRandomAccess(LevelToIdx(level), ArrayExtensions.ERandomAccessType.Clamp);
                if (currentCount > 1)
                {
                    damageStr += "x" + currentCount;
                }
            }
            else
            {
                // Like the single-level branch, this product is divided by 100, so a stat of
                // 20 with a 50 percent entry shows 10.
                int minBulletCount = avatar.GetCustomStat(ECustomStat.LightningDamage) * damagePercentByLevel.SafeRandomAccess(0, ArrayExtensions.ERandomAccessType.Clamp) / 100;
                int maxBulletCount = avatar.GetCustomStat(ECustomStat.LightningDamage) * damagePercentByLevel.SafeRandomAccess(maxLevel, ArrayExtensions.ERandomAccessType.Clamp) / 100;
                int currentCount = bulletCountByLevel.SafeRandomAccess(maxLevel, ArrayExtensions.ERandomAccessType.Clamp);
                damageStr = minBulletCount.ToString() + "→" + maxBulletCount.ToString();
                if (currentCount > 1)
                {
                    damageStr += "x" + currentCount;
                }
            }
        }
        else
        {
            // With no avatar, or when its stats are ignored, a fixed stat of 20 stands in; for
            // example, a 50 percent entry with 3 chakrams shows "10x3".
            if (showAllLevel == false)
            {
                float multiplyResult = 20 * (damagePercentByLevel.SafeRandomAccess(LevelToIdx(level), ArrayExtensions.ERandomAccessType.Clamp) / 100f);
                damageStr = multiplyResult.ToString("#");
                int currentCount = bulletCountByLevel.SafeRandomAccess(LevelToIdx(level), ArrayExtensions.ERandomAccessType.Clamp);
                if (currentCount > 1)
                {
                    damageStr += "x" + currentCount;
                }
            }
            else
            {
                int minBulletCount = 20 * damagePercentByLevel.SafeRandomAccess(0, ArrayExtensions.ERandomAccessType.Clamp) / 100;
                int maxBulletCount = 20 * damagePercentByLevel.SafeRandomAccess(maxLevel, ArrayExtensions.ERandomAccessType.Clamp) / 100;
                int currentCount = bulletCountByLevel.SafeRandomAccess(maxLevel, ArrayExtensions.ERandomAccessType.Clamp);
                damageStr = minBulletCount.ToString() + "→" + maxBulletCount.ToString();
                if (currentCount > 1)
                {
                    damageStr += "x" + currentCount;
                }
            }
        }

        if (showAllLevel == false)
        {
            debuffStr = debuffPercentByLevel.SafeRandomAccess(LevelToIdx(level), ArrayExtensions.ERandomAccessType.Clamp).ToString();
        }
        else
        {
            string a = debuffPercentByLevel.SafeRandomAccess(0, ArrayExtensions.ERandomAccessType.Clamp).ToString();
            string b = debuffPercentByLevel.SafeRandomAccess(maxLevel, ArrayExtensions.ERandomAccessType.Clamp).ToString();
            debuffStr = a + "→" + b;
        }

        return new[]
        {
        new Loc.KeywordValue("COUNT", countStr, GetPositiveColor(virtualLevelOffset)),
        new Loc.KeywordValue("DAMAGE", damageStr, GetPositiveColor(virtualLevelOffset)),
        new Loc.KeywordValue("PERCENT", percentStr, GetPositiveColor(virtualLevelOffset)),
        new Loc.KeywordValue("DEBUFF", debuffStr, GetPositiveColor(virtualLevelOffset))
        };
    }

    protected override void OnEnabledEffect()
    {
        base.OnEnabledEffect();

        // Setting the synced count here triggers the hook that creates the chakram objects.
        NetworkcurrentChakramCount = bulletCountByLevel.SafeRandomAccess(CurrentLevelToIdx(), ArrayExtensions.ERandomAccessType.Clamp);
        playerAvatar = NetworkAvatar as PlayerAvatar;
    }

    protected override void OnDisabledEffect()
    {
        base.OnDisabledEffect();

        // A count of zero makes the hook destroy every chakram and create none, which also stops
        // all hits.
        NetworkcurrentChakramCount = 0;
    }

    protected override void OnUpdatedLevel(int oldLevel, int newLevel)
    {
        base.OnUpdatedLevel(oldLevel, newLevel);

        NetworkcurrentChakramCount = bulletCountByLevel.SafeRandomAccess(LevelToIdx(newLevel), ArrayExtensions.ERandomAccessType.Clamp);
    }

    /// <summary>
    /// Destroys every existing chakram before creating newCount fresh ones at evenly spaced angles
    /// on the current orbitRadius. Update_Client then moves them each frame.
    /// </summary>
    private void OnCurrentChakramCountChanged(int oldCount, int newCount)
    {
        bool isPlayer = NetworkAvatar is PlayerAvatar;

        foreach (var c in chakrams)
        {
            if (c)
            {
                Destroy(c);
            }
        }
        chakrams.Clear();

        if (NetworkAvatar)
        {
            float deltaDeg = 360f / newCount;
            for (int i = 0; i < newCount; i++)
            {
                float deg = deltaDeg * i;

                GameObject chakram = Instantiate(chakramPrefab);
                chakram.transform.position = NetworkAvatar.transform.position +
                        new Vector3(
                            Mathf.Cos(deg * Mathf.Deg2Rad) * orbitRadius,
                            Mathf.Sin(deg * Mathf.Deg2Rad) * orbitRadius,
                            0
                            );
                chakrams.Add(chakram);

                var animSprChakram = chakram.GetComponentInChildren<Animator2D_SpriteRenderer>();
                if (animSprChakram != null)
                {
                    animSprChakram.SetTransparentOnMultiplayer(isPlayer, isOwned ? 1 : 0);
                }
            }
        }
    }

    /// <summary>
    /// Runs on clients. It spawns the slash effect with a random rotation and plays the hit sound,
    /// passing the target's body material as the FMOD "Material" parameter.
    /// </summary>
    [ClientRpc]
    void RpcHit(Vector3 point, int material)
    {
        SpriteFx.Pool.Spawn(slashFxPrefab, point, null)
            .SetRotation(new Vector3(0, 0, Random.Range(0,360)));
        
        if (!slashSoundEvent.IsNull)
        {
            EventInstance e = RuntimeManager.CreateInstance(slashSoundEvent);
            e.setParameterByName("Material", material);
            e.set3DAttributes(RuntimeUtils.To3DAttributes(point));
            e.start();
            // Releasing right after start lets FMOD free the instance once the sound finishes
            // playing.
            e.release();
        }
    }

    /// <summary>
    /// Reapplies the same multiplayer transparency setting the hook uses, so existing chakrams pick
    /// up changed options.
    /// </summary>
    void OnOptionsChanged()
    {
        bool isPlayer = NetworkAvatar is PlayerAvatar;

        foreach (var c in chakrams)
        {
            var animSprChakram = c.GetComponentInChildren<Animator2D_SpriteRenderer>();
            if (animSprChakram != null)
            {
                animSprChakram.SetTransparentOnMultiplayer(isPlayer, isOwned ? 1 : 0);
            }
        }
    }
}
