/*
 * Gives the avatar a stock of swords, kept on the server in the synced currentSword and spent one
 * at a time to strike enemies. When the avatar lands a direct or magic hit, HandleAttackUnit calls
 * ServerFireSword. Each sword shows attack fx on all clients, spawns a damaging collision after a
 * short delay, then has the owning client create a local pick object at the target. Those picks
 * are later consumed through RpcReturnPickSword, RpcClearAllPick or ReturnAllSwordClientside, and
 * the last one spawns server return projectiles. On clients, the synced count drives floating
 * sword images and a count label, and the synced frost flag swaps every prefab to its frost
 * variant.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Mirror;
using TMPro;
using UnityEngine;
using Random = UnityEngine.Random;

public class ComboEffect_FlameSword : ComboEffectBase, IKeywordValueConvertible
{
    /// <summary>
    /// Key sent through SendUniversalBattleCallback when AddSwordServer is asked to invoke the
    /// callback; the payload is the amount after FLAMESWORDPICKBONUS is added.
    /// </summary>
    public const string CALLBACK_KEY_ADDFLAMESWORD = "ADDFLAMESWORD";

    [Header("Active Casting")]
    public Sprite icon;
    public LocalizedString flameSwordSkillNameString = new LocalizedString("ComboEffect_FlameSword_Skill_Name");
    public LocalizedString flameSwordSkillEffectString = new LocalizedString("ComboEffect_FlameSword_Skill_Effect");
    public LocalizedString flameSwordSkillEffectHeaderString = new LocalizedString("Skill_Specs_Common");
    public LocalizedString flameSwordSkillEffectValueString = new LocalizedString("Skill_SpecsValue_Common");

    public bool autoBindQuickSlotClientside { get; set; } = true;

    public EActiveType ActiveType => EActiveType.Ability;

    [Header("Special Effect : FlameSword Enable")]
    public int flameSwordComboCount = 2;
    public LocalizedString flameSwordCreateEffectString = new LocalizedString("ComboEffect_FlameSword_Create");
    /// <summary>
    /// Copied into maxSword in OnStartServer; the effective cap everywhere is maxSword plus the
    /// FLAMESWORDMAX stat.
    /// </summary>
    public int defaultMaxSword = 4;
    /// <summary>
    /// Scales the elemental damage stat in GetDamage; 150 means each sword deals 1.5 times the
    /// base.
    /// </summary>
    public float damagePercent = 150f;

    [Header("Recharge System")]
    public float rechargeTime = 20f;
    /// <summary>
    /// Each entry is the seconds left until one sword comes back; UpdateRechargeSystem counts them
    /// down every server frame while the feature is enabled.
    /// </summary>
    private Queue<float> rechargeQueue = new Queue<float>();

    [Header("Flame Sword Pick")]
    public GameObject flameSwordPickPrefab;
    public GameObject flameSwordPickPrefab_Frost;

    [Header("Flame Sword Return")]
    public GameObject flameSwordReturnPrefab;
    public GameObject flameSwordReturnFxPrefab;
    public GameObject flameSwordReturnPrefab_Frost;
    public GameObject flameSwordReturnFxPrefab_Frost;
    public GameObject flameSwordAttackPrefab;
    public GameObject flameSwordAttackPrefab_Lucky;
    public GameObject flameSwordAttackFxPrefab;
    public GameObject flameSwordAttackFxPrefab_Lucky;
    public GameObject flameSwordAttackFxPrefab_Frost;
    public GameObject flameSwordAttackFxPrefab_Lucky_Frost;

    [SyncVar]
    public bool isFlameSwordEnabled;
    /// <summary>
    /// The hook rebuilds the floating sword images on clients whenever the server changes the
    /// stock.
    /// </summary>
    [SyncVar(hook = nameof(OnCurrentSwordChanged))]
    public int currentSword;
    /// <summary>
    /// Base cap before the FLAMESWORDMAX stat; assigned in OnStartServer and not synced.
    /// </summary>
    public int maxSword;
    /// <summary>
    /// Read by Enable: while false, enabling fills the stock to the full cap.
    /// </summary>
    private bool isSwordInitialized;

    [Header("Sword Images")]
    public GameObject flameSwordDisappearFxPrefab;
    public GameObject swordImagePrefab;
    public GameObject flameSwordDisappearFxPrefab_Frost;
    public GameObject swordImagePrefab_Frost;
    /// <summary>
    /// Client-side visuals, kept at one image per sword by OnCurrentSwordChanged.
    /// </summary>
    private List<FlameSwordImage> swordImages = new List<FlameSwordImage>();
    /// <summary>
    /// Point the sword images follow. The first frame uses the raw avatar position and later frames
    /// use a shifted one.
    /// </summary>
    private Vector3 playerPosition = Vector3.zero;
    private bool isPlayerPositionSet;
    /// <summary>
    /// Pick objects created only on the owning client by TargetCreatePick. Entries leave the list
    /// when picked, cleared or swapped for frost variants.
    /// </summary>
    private List<FlameSwordPickLocal> pickList = new List<FlameSwordPickLocal>();

    [Header("UI")]
    public GameObject swordCountUIObj;
    public TMP_Text swordCountText;
    /// <summary>
    /// Offset from the images' centroid to where the count label is placed.
    /// </summary>
    public Vector3 swordCountUIOffset = new Vector3(0f, -0.625f);
    private Vector3 latestUIOffset = Vector3.zero;

    [Header("Cooldown")]
    public float minCooldownTime = 0.15f;
    private bool isCooldown;
    private float cooldownTimer;

    /// <summary>
    /// Recomputed every server frame from the FLAMESWORDFROST stat; the hook swaps prefabs on
    /// clients.
    /// </summary>
    [SyncVar(hook = nameof(OnFrostSwordStateChanged))]
    public bool isFrostSword;

    /// <summary>
    /// Cached yield instructions reused by every CreateFlameSword run instead of allocating new
    /// ones per sword.
    /// </summary>
    private WaitForSeconds wait005 = new WaitForSeconds(0.05f);
    private WaitForSeconds wait02 = new WaitForSeconds(0.2f);

    public override Loc.KeywordValue[] BuildDefaultEffectKeyword()
    {
        // Supplies the DAMAGE_PERCENT keyword; with the default value it becomes "150".
        return new Loc.KeywordValue[] { new Loc.KeywordValue("DAMAGE_PERCENT", damagePercent.ToString()) };
    }

    protected override void OnRequestComboData(UnitAvatar avatar, List<ComboEffectElement> elements)
    {
        base.OnRequestComboData(avatar, elements);
        // Adds a tier at flameSwordComboCount whose text has SWORD replaced by the current
        // maxSword.
        elements.Add(new ComboEffectElement
        {
            comboCount = flameSwordComboCount,
            effectName = Loc.Convert(flameSwordCreateEffectString.ToString(), "SWORD", maxSword.ToString(), true)
        });
    }

    /// <summary>
    /// The server half runs recharge, cooldown and frost sync, and the client half moves the images
    /// and the label; a host runs both.
    /// </summary>
    private void Update()
    {
        if (isServer)
        {
            if (isFlameSwordEnabled)
            {
                UpdateRechargeSystem();
            }
            if (isCooldown)
            {
                cooldownTimer += Time.deltaTime;
                if (cooldownTimer >= minCooldownTime)
                {
                    isCooldown = false;
                    cooldownTimer = 0f;
                }
            }
            // Reevaluated every frame so a stat change reaches clients through the SyncVar hook
            // without an explicit call.
            isFrostSword = avatar.GetCustomStatUnsafe("FLAMESWORDFROST") > 0;
        }

        if (!isClient)
        {
            return;
        }

        if (avatar)
        {
            // On the first frame with an avatar, the follow point snaps to it and the label is
            // reset under its parent.
            if (!isPlayerPositionSet)
            {
                playerPosition = avatar.transform.position;
                isPlayerPositionSet = true;
                swordCountUIObj.transform.localPosition = Vector2.zero;
                latestUIOffset = Vector3.zero;
            }
            else
            {
                // Later frames follow a point offset by (-0.5, 0.1875) from the avatar, the same
                // spot the label uses when there are no images.
                playerPosition = avatar.transform.position + new Vector3(-0.5f, 0.1875f);
            }
        }
        else
        {
            swordCountUIObj.transform.localPosition = Vector2.zero;
        }

        Vector3 center = Vector3.zero;
        for (int i = 0; i < swordImages.Count; i++)
        {
            FlameSwordImage image = swordImages[i];
            Vector3 destination = playerPosition + image.offset;
            float distance = (destination - image.transform.position).magnitude;
            // Images more than 20 units away jump straight to their spot instead of sweeping
            // across the scene.
            if (distance > 20f)
            {
                image.transform.position = destination;
            }
            else
            {
                // The step is proportional to the remaining distance, so images ease in as they
                // arrive. With distance 2, speed 10 and deltaTime 0.016, the step is 0.32.
                float step = Time.deltaTime * distance * image.speed;
                image.transform.position = Vector3.MoveTowards(image.transform.position, destination, step);
            }
            // Positions are summed here so the label can sit at their average below.
            center += image.transform.position;
        }

        if (!avatar)
        {
            return;
        }

        if (!isFlameSwordEnabled)
        {
            swordCountUIObj.transform.localPosition = Vector2.zero;
            return;
        }

        // With images at (0,0) and (2,0) the centroid is (1,0), so the label goes to (1,-0.625).
        if (swordImages.Count > 0)
        {
            center /= swordImages.Count;
            swordCountUIObj.transform.position = center + swordCountUIOffset;
            latestUIOffset = center - playerPosition;
            return;
        }
        swordCountUIObj.transform.position = avatar.transform.position + new Vector3(-0.5f, 0.1875f);
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
        maxSword = defaultMaxSword;
    }

    /// <summary>
    /// Builds a new queue holding every entry reduced by this frame's deltaTime and counts the
    /// entries that reach zero. Entries of 0.01 and 5 with a deltaTime of 0.02 give one recharge
    /// and a queue of [4.98]. All expired entries go to a single AddSword call, so the pick bonus
    /// is added once per frame rather than once per sword.
    /// </summary>
    private void UpdateRechargeSystem()
    {
        int recharged = 0;
        Queue<float> remaining = new Queue<float>();
        while (rechargeQueue.Count > 0)
        {
            float timeLeft = rechargeQueue.Dequeue() - Time.deltaTime;
            if (timeLeft <= 0f)
            {
                recharged++;
            }
            else
            {
                remaining.Enqueue(timeLeft);
            }
        }
        rechargeQueue = remaining;
        if (recharged > 0)
        {
            // The one-argument call binds to AddSword(int), which never invokes the battle
            // callback.
            AddSword(recharged);
            Debug.Log(string.Format("FlameSword recharged: +{0}, Current: {1}", recharged, currentSword));
        }
    }

    /// <summary>
    /// Enables the sword feature at the threshold and raises the reported applied count to at least
    /// the threshold. It subscribes to battle start and outgoing hits even below the threshold.
    /// </summary>
    protected override int OnEnableEffect(int comboCount, int oldComboCount)
    {
        int applied = base.OnEnableEffect(comboCount, oldComboCount);
        // With a threshold of 2, a combo count of 3 and a base result of 0, the feature turns on
        // and 2 is returned.
        if (flameSwordComboCount <= comboCount)
        {
            isFlameSwordEnabled = true;
            if (applied < flameSwordComboCount)
            {
                applied = flameSwordComboCount;
            }
        }
        if (avatar)
        {
            avatar.OnStartBattle += OnStartBattle;
            avatar.OnAttackUnit += HandleAttackUnit;
        }
        return applied;
    }

    /// <summary>
    /// After the base enable, the stock is set to the full cap when the feature is on and to zero
    /// when it is off.
    /// </summary>
    public override EComboEnableResult Enable(int comboCount, out int appliedComboEffectCount)
    {
        EComboEnableResult result = base.Enable(comboCount, out appliedComboEffectCount);
        if (isFlameSwordEnabled)
        {
            if (!isSwordInitialized)
            {
                currentSword = maxSword + avatar.GetCustomStatUnsafe("FLAMESWORDMAX");
            }
        }
        else
        {
            currentSword = 0;
        }
        return result;
    }

    /// <summary>
    /// Each qualifying hit fires one volley at the target's position. The shared cooldown blocks
    /// further volleys until minCooldownTime has passed.
    /// </summary>
    private void HandleAttackUnit(UnitAvatar target, DamageInstance damage)
    {
        Debug.Log(string.Format("HandleAttackUnit: {0}", damage.fromType));
        if (!target || target.IsDead || isCooldown)
        {
            return;
        }

        // Direct attacks carrying the NOFLAMESWORD flag do not trigger a volley; magic hits always
        // qualify.
        bool isDirectAttack = damage.fromType == EDamageFromType.DirectAttack && !damage.flag.Contains("NOFLAMESWORD");
        bool isMagic = damage.fromType == EDamageFromType.Magic;
        if (isDirectAttack || isMagic)
        {
            isCooldown = true;
            cooldownTimer = 0f;
            ServerFireSword(target.transform.position, isDirectAttack, isMagic, 0, false);
            return;
        }

        // Any other damage triggers a volley only with a positive FLAMESWORDCALLBACKFROST stat and
        // a FROSTRELIC flag, and it gets no weapon or magic extras.
        if (avatar && avatar.GetCustomStatUnsafe("FLAMESWORDCALLBACKFROST") > 0 && damage.flag.Contains("FROSTRELIC"))
        {
            isCooldown = true;
            cooldownTimer = 0f;
            ServerFireSword(target.transform.position, false, false, 0, false);
        }
    }

    /// <summary>
    /// Unsubscribes the same two handlers OnEnableEffect added.
    /// </summary>
    protected override void OnDisableEffect()
    {
        base.OnDisableEffect();
        isFlameSwordEnabled = false;
        if (avatar)
        {
            avatar.OnStartBattle -= OnStartBattle;
            avatar.OnAttackUnit -= HandleAttackUnit;
        }
    }

    /// <summary>
    /// On the server, refills the stock if the feature is on and always tells clients to drop their
    /// leftover picks.
    /// </summary>
    private void OnStartBattle()
    {
        if (!isServer)
        {
            return;
        }
        if (isFlameSwordEnabled)
        {
            RefillSword();
        }
        RpcClearAllPick();
    }

    [ClientRpc]
    private void RpcClearAllPick()
    {
        try
        {
            foreach (FlameSwordPickLocal pick in pickList)
            {
                if (pick)
                {
                    pick.Pick(false);
                }
            }
            pickList.Clear();
        }
        catch (Exception e)
        {
            Debug.LogError(e);
        }
    }

    /// <summary>
    /// With maxSword 4 and a FLAMESWORDMAX stat of 2, the stock counts as full at 6 or more.
    /// </summary>
    public bool IsMax()
    {
        int max = maxSword + avatar.GetCustomStatUnsafe("FLAMESWORDMAX");
        return currentSword >= max;
    }

    /// <summary>
    /// Runs the add directly on the server; a client routes it through CmdAddSword.
    /// </summary>
    public void AddSword(int amount)
    {
        if (isServer)
        {
            AddSwordServer(amount, false);
            return;
        }
        CmdAddSword(amount, false);
    }

    public void AddSword(int amount, bool invokeCallback = false)
    {
        if (isServer)
        {
            AddSwordServer(amount, invokeCallback);
            return;
        }
        CmdAddSword(amount, invokeCallback);
    }

    [Command]
    private void CmdAddSword(int amount, bool invokeCallback)
    {
        AddSwordServer(amount, invokeCallback);
    }

    /// <summary>
    /// The pick bonus is added before clamping. With current 3, amount 1, bonus 1 and cap 4, the
    /// result is 4, not 5. The callback still reports the full amount of 2.
    /// </summary>
    private void AddSwordServer(int amount, bool invokeCallback)
    {
        amount += avatar.GetCustomStatUnsafe("FLAMESWORDPICKBONUS");
        int max = maxSword + avatar.GetCustomStatUnsafe("FLAMESWORDMAX");
        currentSword = Mathf.Min(currentSword + amount, max);
        if (invokeCallback && avatar != null)
        {
            avatar.SendUniversalBattleCallback(CALLBACK_KEY_ADDFLAMESWORD, amount);
        }
    }

    /// <summary>
    /// Fills the stock to the cap whatever it held before.
    /// </summary>
    public void RefillSword()
    {
        currentSword = maxSword + avatar.GetCustomStatUnsafe("FLAMESWORDMAX");
    }

    [Client]
    public void ReturnAllSwordClientside(int damageBonus)
    {
        try
        {
            List<Vector2> pickPositions = new List<Vector2>();
            foreach (FlameSwordPickLocal pick in pickList)
            {
                if (pick)
                {
                    pick.Pick(true);
                    pickPositions.Add(pick.transform.position);
                }
            }
            pickList.Clear();
            CmdCreateReturnProjectile(avatar.transform.position, pickPositions.ToArray(), damageBonus);
        }
        catch (Exception e)
        {
            Debug.LogError(e);
        }
    }

    [Server]
    public int ReturnSwordServerside(float ratio)
    {
        int max = maxSword + avatar.GetCustomStatUnsafe("FLAMESWORDMAX");
        int returnCount = Mathf.Max(1, (int)(max * ratio));
        if (currentSword + returnCount >= max)
        {
            currentSword = max;
        }
        else
        {
            currentSword = currentSword + returnCount;
        }
        RpcReturnPickSword(returnCount);
        return returnCount;
    }

    [ClientRpc]
    private void RpcReturnPickSword(int returnCount)
    {
        // Destroyed picks are purged first so the loop only removes live ones; once the list is
        // empty, remaining iterations do nothing.
        pickList.RemoveAll(pick => pick == null);
        for (; returnCount > 0; returnCount--)
        {
            if (pickList.Count > 0 && pickList[0] != null)
            {
                pickList[0].Pick(false);
                pickList.RemoveAt(0);
            }
        }
    }

    [Command]
    private void CmdCreateReturnProjectile(Vector2 avatarPos, Vector2[] pickPositions, int damageBonus)
    {
        int flameSwordFrostValue = avatar.GetCustomStatUnsafe("FLAMESWORDFROST");
        foreach (Vector2 pickPosition in pickPositions)
        {
            GameObject returnObj = Instantiate(flameSwordFrostValue > 0 ? flameSwordReturnPrefab_Frost : flameSwordReturnPrefab, pickPosition, Quaternion.identity);
            returnObj.GetComponent<FlameSwordReturn>().Initialize(avatar, this, damageBonus);
            NetworkServer.Spawn(returnObj);
        }
        RpcCreateReturnFx(avatarPos, pickPositions, flameSwordFrostValue);
    }

    [ClientRpc]
    private void RpcCreateReturnFx(Vector2 avatarPos, Vector2[] pickPositions, int flameSwordFrostValue)
    {
        try
        {
            GameObject fxPrefab = flameSwordFrostValue > 0 ? flameSwordReturnFxPrefab_Frost : flameSwordReturnFxPrefab;
            foreach (Vector2 pickPosition in pickPositions)
            {
                Vector2 toAvatar = avatarPos - pickPosition;
                SpriteFx fx = SpriteFx.Pool.Spawn(fxPrefab, pickPosition, null);
                Vector2 size = fx.animator2D.GetSize();
                size.y = toAvatar.magnitude;
                fx.animator2D.SetSize(size);
                fx.SetRotation(new Vector3(0f, 0f, BratavexUtility.GetAngleFromVector(toAvatar)));
                if (GameCamera.Instance && GameCamera.Instance.Observer)
                {
                    // Index 1 when the camera observes this avatar, otherwise 0, passed to
                    // SetTransparentOnMultiplayer.
                    int observerIndex = GameCamera.Instance.Observer.netId == avatar.netId ? 1 : 0;
                    fx.SetTransparentOnMultiplayer(true, observerIndex);
                }
            }
        }
        catch (Exception e)
        {
            Debug.LogError(e);
        }
    }

    [Server]
    public void ServerFireSword(Vector3 motionTo, bool isDireectAttack, bool isMagic, int bonus = 0, bool autoSearchNearEnemy = false)
    {
        int count = 1 + bonus;
        if (avatar)
        {
            count += avatar.GetCustomStatUnsafe("FLAMESWORDADDITIONALATTACK");
        }
        if (isDireectAttack)
        {
            count += avatar.GetCustomStatUnsafe("FLAMESWORDADDITIONALATTACKFROMWEAPON");
        }
        if (isMagic)
        {
            count += avatar.GetCustomStatUnsafe("FLAMESWORDADDITIONALATTACKFROMMAGIC");
        }

        if (autoSearchNearEnemy)
        {
            StartCoroutine(AutoSearchNearEnemyAndFireSword(motionTo, count));
            return;
        }

        for (int i = 0; i < count; i++)
        {
            // Each sword starts 2.5 units from the target in a random direction, so the volley
            // converges from around the point.
            Vector3 motionFrom = motionTo + (Vector3)Random.insideUnitCircle.normalized * 2.5f;
            FireSword(motionFrom, motionTo);
        }
    }

    /// <summary>
    /// Collects enemies within 5 units once, then fires at a random valid one every 0.1 seconds. An
    /// invalid pick is dropped from the list and also lowers count. The loop stops early when no
    /// targets remain.
    /// </summary>
    private IEnumerator AutoSearchNearEnemyAndFireSword(Vector3 motionTo, int count)
    {
        List<UnitAvatar> targets = SearchTarget(motionTo, 5f);
        for (int i = 0; i < count; i++)
        {
            if (targets.Count == 0)
            {
                break;
            }
            int index = Random.Range(0, targets.Count);
            UnitAvatar target = targets[index];
            if (!target || target.IsDead || SByteExtensions.IsFalse(target.canBeTarget))
            {
                targets.RemoveAt(index);
                count--;
                continue;
            }

            Debug.Log("AutoSearchNearEnemyAndFireSword: " + target.name);
            // Each strike lands within 0.1 units of the chosen target.
            motionTo = target.transform.position + (Vector3)Random.insideUnitCircle.normalized * 0.1f;
            Vector3 motionFrom = motionTo + (Vector3)Random.insideUnitCircle.normalized * 2.5f;
            FireSword(motionFrom, motionTo);
            yield return new WaitForSeconds(0.1f);
        }
    }

    [Server]
    public bool FireSword(Vector3 motionFrom, Vector3 motionTo)
    {
        if (!UseSword(1))
        {
            return false;
        }
        StartCoroutine(CreateFlameSword(motionFrom, motionTo));
        return true;
    }

    [Server]
    public bool UseSword(int count)
    {
        if (currentSword < count)
        {
            return false;
        }
        currentSword = currentSword - count;
        return true;
    }

    private List<UnitAvatar> SearchTarget(Vector3 aimPosition, float radius)
    {
        List<UnitAvatar> targets = new List<UnitAvatar>();
        foreach (UnitAvatar creature in CombatManager.Instance.AllCreatures)
        {
            if (!creature || creature.IsDead || creature == avatar)
            {
                continue;
            }
            // Skips untargetable and inactive creatures and those with a YPos above 5.
            if (SByteExtensions.IsFalse(creature.canBeTarget) || creature.TopdownActor.YPos > 5f || !creature.gameObject.activeSelf)
            {
                continue;
            }
            // Keeps only creatures whose hostile faction layers include the avatar's faction.
            if (!CombatManager.ContainsAttackableFaction(creature.GetHostileFactionLayers(EDamageFromType.None), avatar.faction))
            {
                continue;
            }
            if (Vector3.Distance(creature.transform.position, aimPosition) > radius)
            {
                continue;
            }
            targets.Add(creature);
        }
        return targets;
    }

    /// <summary>
    /// Luck is rolled once so the fx and the damage agree. The attack fx plays, and after 0.2
    /// seconds the damaging collision spawns. After another 0.05 seconds the owning client is told
    /// to drop a pick at the target.
    /// </summary>
    private IEnumerator CreateFlameSword(Vector3 motionFrom, Vector3 motionTo)
    {
        bool luck = CheckLuck(avatar);
        Vector3 startPos = motionFrom;
        Vector3 targetPos = motionTo;
        float angle = BratavexUtility.GetAngle((Vector2)targetPos, (Vector2)startPos);
        RpcCreateFlameSwordAttackFx(startPos, angle, luck);
        yield return wait02;

        float damage = GetDamage(luck);
        GameObject attackPrefab = luck ? flameSwordAttackPrefab_Lucky : flameSwordAttackPrefab;
        MeleeCollision melee = MeleeCollision.Pool.Spawn(attackPrefab, startPos, true, EDamageFromType.None, "Ability_FlameSword", damage, 0, 0f, avatar, avatar.GetHostileFactionLayers(EDamageFromType.None), 0f, (Vector2)startPos, (Vector2)targetPos, null, null, 0f, EDamageElementalType.Physical, true);
        AddBonusToProjectile(avatar, melee);
        // The element is set after spawning and replaces the Physical type passed to Spawn: Ice
        // when the frost stat is positive, otherwise Fire.
        bool isFrost = avatar.GetCustomStatUnsafe("FLAMESWORDFROST") > 0;
        melee.elementalType = isFrost ? EDamageElementalType.Ice : EDamageElementalType.Fire;
        yield return wait005;

        TargetCreatePick(avatar.connectionToClient, (Vector2)motionTo);
    }

    [TargetRpc]
    private void TargetCreatePick(NetworkConnectionToClient conn, Vector3 pos)
    {
        try
        {
            GameObject pickPrefab = avatar.GetCustomStatUnsafe("FLAMESWORDFROST") > 0 ? flameSwordPickPrefab_Frost : flameSwordPickPrefab;
            FlameSwordPickLocal pick = Instantiate(pickPrefab, pos, Quaternion.identity).GetComponent<FlameSwordPickLocal>();
            int fastFall = avatar.GetCustomStatUnsafe("FLAMESWORDFASTFALL");
            pick.Initialize(this, pos, fastFall);
            pickList.Add(pick);
        }
        catch (Exception e)
        {
            Debug.LogError(e);
        }
    }

    /// <summary>
    /// FLAMESWORDLUCK is read as a percent: 25 gives about a one-in-four chance and 0 never
    /// succeeds.
    /// </summary>
    public static bool CheckLuck(UnitAvatar avatar)
    {
        if (!avatar)
        {
            return false;
        }
        return Random.value < avatar.GetCustomStatUnsafe("FLAMESWORDLUCK") / 100f;
    }

    /// <summary>
    /// Adds the sword-specific critical and defense-ignore stats on top of the collision's own
    /// values.
    /// </summary>
    public static void AddBonusToProjectile(UnitAvatar avatar, MeleeCollision melee)
    {
        if (!avatar || !melee)
        {
            return;
        }
        melee.additionalCriticalChancePercent += avatar.GetCustomStatUnsafe("FLAMESWORDCRITICAL");
        melee.additionalCriticalDamageRate += avatar.GetCustomStatUnsafe("FLAMESWORDCRITICALDAMAGERATE");
        melee.ignoreDefense += avatar.GetCustomStatUnsafe("FLAMESWORDIGNOREDEFENSE");
    }

    /// <summary>
    /// Example: FireDamage 100 and FLAMESWORDDAMAGE 20 give 120, and the ×1.5 scale makes 180. A
    /// lucky roll with a constant of 50 gives 270. With FLAMESWORDMAGICDAMAGE on and
    /// MagicDamageBonus 10, the result is 297.
    /// </summary>
    public float GetDamage(bool luck)
    {
        bool isFrost = avatar.GetCustomStatUnsafe("FLAMESWORDFROST") > 0;
        float damageBonus = avatar.GetCustomStatUnsafe("FLAMESWORDDAMAGE");
        float damage = avatar.GetCustomStat(isFrost ? ECustomStat.FrostDamage : ECustomStat.FireDamage) * (1f + damageBonus / 100f);
        damage *= damagePercent / 100f;
        if (luck)
        {
            int luckDamagePercent = 100 + KeywordDatabase.GetConstValue("flameSwordLuckBonusDamagePercent", true);
            damage *= luckDamagePercent / 100f;
        }
        if (avatar.GetCustomStatUnsafe("FLAMESWORDMAGICDAMAGE") > 0)
        {
            damage += damage * (avatar.GetCustomStat(ECustomStat.MagicDamageBonus) * 0.01f);
        }
        return damage;
    }

    [ClientRpc]
    private void RpcCreateFlameSwordAttackFx(Vector3 pos, float angle, bool luck)
    {
        if (!avatar)
        {
            return;
        }
        // Chooses among four prefabs by luck and frost, and parents the fx to the avatar's object.
        GameObject fxPrefab = luck ? flameSwordAttackFxPrefab_Lucky : flameSwordAttackFxPrefab;
        if (avatar.GetCustomStatUnsafe("FLAMESWORDFROST") > 0)
        {
            fxPrefab = luck ? flameSwordAttackFxPrefab_Lucky_Frost : flameSwordAttackFxPrefab_Frost;
        }
        SpriteFx fx = SpriteFx.Pool.Spawn(fxPrefab, pos, avatar.gameObject);
        fx.SetRotation(new Vector3(0f, 0f, angle));
        if (GameCamera.Instance && GameCamera.Instance.Observer)
        {
            int observerIndex = GameCamera.Instance.Observer.netId == avatar.netId ? 1 : 0;
            fx.SetTransparentOnMultiplayer(true, observerIndex);
        }
    }

    public Sprite GetIcon()
    {
        return icon;
    }

    public string GetNameString()
    {
        return KeywordDatabase.Convert(flameSwordSkillNameString.ToString(), true, true, true);
    }

    public string GetEffectString()
    {
        return KeywordDatabase.Convert(flameSwordSkillEffectString.ToString(), true, true, true);
    }

    public string GetEffectHeaderString()
    {
        return KeywordDatabase.Convert(flameSwordSkillEffectHeaderString.ToString(), true, true, true);
    }

    /// <summary>
    /// Builds the tooltip value line from the FireDamage keyword's name and the damage percent.
    /// </summary>
    public string GetEffectValueString()
    {
        KeywordEntity fireDamage = KeywordDatabase.GetEntity("FireDamage");
        Loc.KeywordValue[] values = new Loc.KeywordValue[]
        {
            new Loc.KeywordValue("STAT", fireDamage.Name),
            new Loc.KeywordValue("SCALE_DAMAGE", damagePercent.ToString())
        };
        return Loc.Convert(flameSwordSkillEffectValueString.ToString(), values);
    }

    /// <summary>
    /// Fixed at zero; recharge progress is reported through GetCooldownRatio.
    /// </summary>
    public float GetCooldownTime()
    {
        return 0f;
    }

    /// <summary>
    /// Uses the entry closest to finishing: 5 seconds left with a rechargeTime of 20 gives 0.25. An
    /// empty queue gives 0.
    /// </summary>
    public float GetCooldownRatio()
    {
        if (rechargeQueue.Count == 0)
        {
            return 0f;
        }
        float shortest = float.MaxValue;
        foreach (float timeLeft in rechargeQueue)
        {
            if (timeLeft < shortest)
            {
                shortest = timeLeft;
            }
        }
        return shortest / rechargeTime;
    }

    /// <summary>
    /// Reconciles the images with the new count. New images get a random offset within 0.25 units
    /// and a speed between 9 and 16. Surplus images are removed oldest first with a disappear fx,
    /// and the label shows the resulting image count.
    /// </summary>
    private void OnCurrentSwordChanged(int oldValue, int newValue)
    {
        swordImages.RemoveAll(image => image == null);

        bool isFrost = avatar.GetCustomStatUnsafe("FLAMESWORDFROST") > 0;
        while (swordImages.Count < newValue)
        {
            FlameSwordImage image = Instantiate(isFrost ? swordImagePrefab_Frost : swordImagePrefab, transform).GetComponent<FlameSwordImage>();
            image.offset = Random.insideUnitCircle * 0.25f;
            image.speed = Random.Range(9f, 16f);
            swordImages.Add(image);
        }
        while (swordImages.Count > newValue)
        {
            GameObject disappearFx = isFrost ? flameSwordDisappearFxPrefab_Frost : flameSwordDisappearFxPrefab;
            if (disappearFx)
            {
                SpriteFx.Pool.Spawn(disappearFx, swordImages[0].transform.position, null);
            }
            Destroy(swordImages[0].gameObject);
            swordImages.RemoveAt(0);
        }
        swordCountText.text = swordImages.Count.ToString();
    }

    /// <summary>
    /// Keyword pairs that fill ELEMENTAL with the FireDamage tag and VALUE with damagePercent.
    /// </summary>
    public List<(string, string)> ConvertValue()
    {
        return new List<(string, string)>
        {
            ("ELEMENTAL", "<tag=FireDamage>"),
            ("VALUE", damagePercent.ToString())
        };
    }

    /// <summary>
    /// Replaces every unpicked pick and every sword image with the prefab for the new state,
    /// carrying over each image's offset and speed. Picks already marked as picked are kept as they
    /// are.
    /// </summary>
    private void OnFrostSwordStateChanged(bool oldValue, bool newValue)
    {
        isFrostSword = newValue;
        GameObject pickPrefab = isFrostSword ? flameSwordPickPrefab_Frost : flameSwordPickPrefab;
        GameObject imagePrefab = isFrostSword ? swordImagePrefab_Frost : swordImagePrefab;

        List<FlameSwordPickLocal> oldPicks = new List<FlameSwordPickLocal>(pickList);
        pickList.Clear();
        foreach (FlameSwordPickLocal oldPick in oldPicks)
        {
            if (oldPick.IsPicked)
            {
                pickList.Add(oldPick);
                continue;
            }
            FlameSwordPickLocal newPick = Instantiate(pickPrefab, oldPick.transform.position, Quaternion.identity).GetComponent<FlameSwordPickLocal>();
            newPick.CopyOrigin(oldPick);
            pickList.Add(newPick);
            Destroy(oldPick.gameObject);
        }

        List<FlameSwordImage> oldImages = new List<FlameSwordImage>(swordImages);
        swordImages.Clear();
        foreach (FlameSwordImage oldImage in oldImages)
        {
            FlameSwordImage newImage = Instantiate(imagePrefab, transform).GetComponent<FlameSwordImage>();
            newImage.offset = oldImage.offset;
            newImage.speed = oldImage.speed;
            swordImages.Add(newImage);
            Destroy(oldImage.gameObject);
        }
    }
}
