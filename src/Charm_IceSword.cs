/*
 * Puts ice swords on a ring around the charm's avatar and launches them when they expire. When the
 * owning avatar fires a charging charm and has at least mpCost MP, OnFireFrostRelicGlobal spends
 * the MP, works out the damage and tells every client to spawn one sword in a random free slot.
 * OnUpdate turns the ring angle, packs it into the angleClientSide SyncVar and counts down each
 * sword's lifetime. Update_Client unpacks that angle to place the swords. iceSwords and
 * iceSwordLifeTimers share the slot keys 0..swordCount-1 set up in Awake, and disabling the effect
 * or destroying the charm clears every slot.
 */
using System.Collections.Generic;
using FMODUnity;
using Mirror;
using UnityEngine;

public class Charm_IceSword : Charm_StatusInstance, IAttackableCharm
{
    [Header("Ice Sword")]
    public int mpCost = 4;
    /// <summary>
    /// Seconds a sword stays on the ring before OnUpdate launches it and frees its slot.
    /// </summary>
    public float swordLifeTime = 4f;

    [Header("Damage")]
    public int damageRatio_IceElemental = 6;
    public int damageRatio_Mp = 50;
    /// <summary>
    /// Base ring speed in degrees per second; additionalAngleSpeed is added once for each point of
    /// the CHARGINGCHARMAMPLIFY stat.
    /// </summary>
    public float angleSpeed = 300f;
    public float additionalAngleSpeed = 20;

    [Header("Angle")]
    public float angle;
    /// <summary>
    /// Ring angle packed into 0..65535 for syncing: 90 degrees packs to 16383 and unpacks to about
    /// 89.99.
    /// </summary>
    [SyncVar] public ushort angleClientSide;

    [Header("Attack")]
    public int swordCount = 6;
    public float swordPositionRadius = 1.5f;
    public float iceSwordOffset = 0.5f;

    /// <summary>
    /// Maps a slot index to its live sword, or null when the slot is free; the timer dictionary
    /// uses the same keys.
    /// </summary>
    private Dictionary<int, IceSword> iceSwords = new Dictionary<int, IceSword>();
    private Dictionary<int, float> iceSwordLifeTimers = new Dictionary<int, float>();

    public GameObject slashFxPrefab;
    public GameObject slashFx_FirePrefab;
    public EventReference slashSoundEvent;
    [Header("Visual")]
    public IceSword iceSwordPrefab;

    /// <summary>
    /// With an avatar, damage is the element stat (fire instead of ice when FROSTRELICFLAME is
    /// positive) times 0.06, times the MP above the player default (never below 0), times 0.5. For
    /// example, a stat of 10 and 8 MP above the default give 2.4.
    /// </summary>
    public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
    {
        if (avatar && !ignoreAvatarStatus)
        {
            var isFrostRelic = avatar.GetCustomStatUnsafe("FROSTRELICFLAME") > 0;
            var playerDefaultMP = KeywordDatabase.GetConstValue("PLAYERDEFAULTMP");
            float mp = avatar.MaxMp - playerDefaultMP;
            if (mp < 0) mp = 0;

            var fireDmg = avatar.GetCustomStat(ECustomStat.FireDamage);
            var iceDmg = avatar.GetCustomStat(ECustomStat.IceDamage);
            var eDmg = isFrostRelic ? fireDmg : iceDmg;
            float damage = eDmg * (damageRatio_IceElemental * 0.01f) * mp * (damageRatio_Mp * 0.01f);

            return new[] {new Loc.KeywordValue("ELEMENTALDAMAGE", isFrostRelic? "<tag=FireDamage>" : "<tag=IceDamage>"),
                          new Loc.KeywordValue("ICEDAMAGERATIO", damageRatio_IceElemental.ToString()),
                          new Loc.KeywordValue("MPDAMAGERATIO", damageRatio_Mp.ToString()),
                          new Loc.KeywordValue("FROST_MP", mpCost.ToString()),
                          new Loc.KeywordValue("DAMAGE", $"{damage}")
            };
        }

        {
            // Without an avatar, or when its status is ignored, a fixed base of 20 is used: 20 *
            // 0.06 = 1.2.
            float damage = 20f * (damageRatio_IceElemental * 0.01f);
            return new[] {new Loc.KeywordValue("ELEMENTALDAMAGE", "<tag=IceDamage>"),
                          new Loc.KeywordValue("ICEDAMAGERATIO", damageRatio_IceElemental.ToString()),
                          new Loc.KeywordValue("MPDAMAGERATIO", damageRatio_Mp.ToString()),
                          new Loc.KeywordValue("FROST_MP", mpCost.ToString()),
                          new Loc.KeywordValue("DAMAGE", $"{damage}")
            };
        }
    }

    void Awake()
    {
        // Both subscriptions are removed again in OnDestroy.
        OptionsBinding.Instance.OnOptionsChanged += OnOptionsChanged;
        ChargingCharm.OnFireGlobal += OnFireFrostRelicGlobal;

        // Fills slots 0..swordCount-1 with empty entries; the free-slot scan and RpcClearSwords
        // index these keys directly.
        for (int i=0; i<swordCount; i++){
            iceSwordLifeTimers.Add(i, 0);
            iceSwords.Add(i, null);
        }
    }

    void OnDestroy()
    {
        if (OptionsBinding.Instance)
        {
            OptionsBinding.Instance.OnOptionsChanged -= OnOptionsChanged;
        }
        ChargingCharm.OnFireGlobal -= OnFireFrostRelicGlobal;

        // Live swords are copied out and both dictionaries cleared before any DestroySword call,
        // so the teardown loop works from its own list.
        var destroyTargets = new List<IceSword>();

        foreach (var pair in iceSwords)
        {
            if (pair.Value == null) continue;
            destroyTargets.Add(pair.Value);
        }

        iceSwords.Clear();
        iceSwordLifeTimers.Clear();

        for (int i = 0; i < destroyTargets.Count; i++)
        {
            if (destroyTargets[i] != null) destroyTargets[i].DestroySword();
        }
    }

    /// <summary>
    /// Set when a sword is made and reset at the end of OnUpdate, so at most one sword is created
    /// per update.
    /// </summary>
    bool isSwordCreated = false;
    /// <summary>
    /// Runs on every global charge-fire event, but only the avatar that owns this charm counts.
    /// </summary>
    void OnFireFrostRelicGlobal(UnitAvatar usingAvatar)
    {
        if (usingAvatar == null) return;
        if (NetworkAvatar == null) return;
        if (usingAvatar != NetworkAvatar) return;
        if (isSwordCreated) return;

        if (NetworkAvatar.MP >= mpCost)
        {
            isSwordCreated = true;
            this.NetworkAvatar.UseMp(mpCost);
            var damage = CalculateDamage(this);
            {
                // MPSKILLDAMAGE adds its value as a percent: damage 10 with a stat of 25 becomes
                // 12.5.
                var mpSkillDamage = this.NetworkAvatar.GetCustomStatUnsafe("MPSKILLDAMAGE");
                damage += damage * (mpSkillDamage * 0.01f);
            }

            // The MP is already spent at this point, even when the effect is disabled or every
            // slot is full and no sword appears.
            if (this.IsEffectEnabled)
            {
                List<int> inactiveSwordIndices = new List<int>();
                for (int i = 0; i < iceSwords.Count; i++)
                {
                    if (iceSwords[i] == null) inactiveSwordIndices.Add(i);
                }

                if (inactiveSwordIndices.Count > 0)
                {
                    // A random free slot is picked, so swords fill the ring in random order.
                    inactiveSwordIndices.Shuffle();
                    RpcCreateSwords(inactiveSwordIndices[0], damage);
                }
            }
        }
    }

    /// <summary>
    /// Uses the same formula as the tooltip, then raises it by FROSTRELICDAMAGE percent: 2.4 with
    /// 50 gives 3.6.
    /// </summary>
    public float GetDamage(UnitAvatar avatar)
    {
        var playerDefaultMP = KeywordDatabase.GetConstValue("PLAYERDEFAULTMP");
        float mp = avatar.MaxMp - playerDefaultMP;
        if (mp < 0) mp = 0;
        var fireDmg = avatar.GetCustomStat(ECustomStat.FireDamage);
        var iceDmg = avatar.GetCustomStat(ECustomStat.IceDamage);
        var eDmg = avatar.GetCustomStatUnsafe("FROSTRELICFLAME") > 0 ? fireDmg : iceDmg;
        float damage = eDmg * (damageRatio_IceElemental * 0.01f) * mp * (damageRatio_Mp * 0.01f);

        var frostRelicByRelic = avatar.GetCustomStatUnsafe("FROSTRELICDAMAGE");
        return damage + (damage * frostRelicByRelic / 100);
    }

    /// <summary>
    /// Runs on every client, sent from the server; the host also stores the unpacked angle in angle
    /// so both stay in step.
    /// </summary>
    [ClientRpc]
    void RpcCreateSwords(int index, float damage)
    {
        var angle = this.angleClientSide * 360f / 65535; float angleStep = 360f / iceSwords.Count;
        if (isServer) this.angle = angle;

        // The slot index fixes the sword's place on the ring: slot 2 with a 60-degree step sits
        // 120 degrees ahead of the current angle.
        var swordAngle = angle + (angleStep * index);
        var sword = Instantiate(iceSwordPrefab);
        sword.transform.position = NetworkAvatar.transform.position + (BratavexUtility.GetVector3FromAngle(swordAngle) * swordPositionRadius);
        var frostRelicFlame = this.NetworkAvatar.GetCustomStatUnsafe("FROSTRELICFLAME") > 0;
        sword.Initialize(this, isServer, damage, iceSwordOffset, frostRelicFlame);
        iceSwords[index] = sword;
        // Resets this slot's timer so the new sword gets the full swordLifeTime.
        iceSwordLifeTimers[index] = 0;
    }


    protected override void OnUpdate()
    {
        base.OnUpdate();
        var chargingCharmAmplify = this.NetworkAvatar.GetCustomStatUnsafe("CHARGINGCHARMAMPLIFY");
        // The angle grows by (angleSpeed + additionalAngleSpeed * amplify) degrees per second, so
        // an amplify of 2 gives 340 degrees per second.
        angle += Time.deltaTime * (angleSpeed + (additionalAngleSpeed * chargingCharmAmplify));
        // Wraps by one 360-degree step per frame.
        if (angle > 360f) angle -= 360f;
        this.angleClientSide = (ushort)(angle * 65535 / 360f);

        foreach (var pair in iceSwords)
        {
            if (pair.Value == null) continue;
            var swordIndex = pair.Key;
            // Lifetime only runs for occupied slots.
            iceSwordLifeTimers[swordIndex] += Time.deltaTime;

            if (iceSwordLifeTimers[swordIndex] >= swordLifeTime)
            {
                // Launches the expired sword outward; its slot is then free for the next fire
                // event.
                RpcActivateLastMove(swordIndex, angle);
            }
        }

        // Lets the next fire event create a sword again.
        if (isSwordCreated) isSwordCreated = false;
    }

    [ClientRpc]
    void RpcActivateLastMove(int index, float fireAngle)
    {
        // The launch direction is the slot's own angle on the ring, and the start point is its
        // ring position raised by iceSwordOffset.
        float angle = 360f / swordCount;
        var swordAngle = fireAngle + (angle * index);

        if (!this.NetworkAvatar)
        {
            return;
        }

        // A slot that is already freed on this client is skipped.
        if (!iceSwords.ContainsKey(index) || iceSwords[index] == null) { return;}
        iceSwords[index].ActivateLastMove(NetworkAvatar.transform.position + new Vector3(0, iceSwordOffset) + (BratavexUtility.GetVector3FromAngle(swordAngle) * swordPositionRadius), BratavexUtility.GetVector3FromAngle(swordAngle));
        iceSwordLifeTimers[index] = 0;
        // After this the charm keeps no reference to the sword, so RpcClearSwords and OnDestroy
        // leave it alone.
        iceSwords[index] = null;
    }

    /// <summary>
    /// Each frame, places every live sword from the synced angle, using the same slot spacing and
    /// height as the launch, and switches its fire look to match FROSTRELICFLAME.
    /// </summary>
    protected override void Update_Client()
    {
        base.Update_Client();
        if (!this.IsEffectEnabled){return;}

        if (this.NetworkAvatar)
        {
            float angle = (this.angleClientSide * 360f / 65535);

            if (isServer) this.angle = angle;

            float angleStep = 360f / swordCount;

            foreach (var pair in iceSwords)
            {
                if (pair.Value == null) continue;

                var sword = pair.Value;
                var swordIndex = pair.Key;
                var swordAngle = angle + (angleStep * swordIndex);
                sword.transform.position = NetworkAvatar.transform.position + new Vector3(0, iceSwordOffset) + (BratavexUtility.GetVector3FromAngle(swordAngle) * swordPositionRadius);
                sword.SetFireSword(this.NetworkAvatar.GetCustomStatUnsafe("FROSTRELICFLAME") > 0);
            }
        }
    }

    protected override void OnEnabledEffect()
    {
        base.OnEnabledEffect();
    }

    protected override void OnDisabledEffect()
    {
        base.OnDisabledEffect();
        // Turning the effect off clears all swords on every client.
        RpcClearSwords();
    }

    [ClientRpc]
    public void RpcClearSwords()
    {
        var destroyTargets = new List<IceSword>();

        foreach (var pair in iceSwords)
        {
            if (pair.Value == null) continue;
            destroyTargets.Add(pair.Value);
        }
        for (int i = 0; i < destroyTargets.Count; i++)
        {
            if (destroyTargets[i] != null) destroyTargets[i].DestroySword();
        }

        // Resets by the fixed keys 0..swordCount-1 that Awake created.
        for (int i = 0; i < swordCount; i++)
        {
            iceSwords[i] = null;
            iceSwordLifeTimers[i] = 0;
        }
    }

    /// <summary>
    /// Applies multiplayer transparency again to the live swords; the second argument is 1 on the
    /// owning client and 0 elsewhere.
    /// </summary>
    void OnOptionsChanged()
    {
        var isPlayer = NetworkAvatar is PlayerAvatar;

        foreach (var pair in iceSwords)
        {
            if (pair.Value == null) continue;
            pair.Value.SetTransparentOnMultiplayer(isPlayer, this.isOwned ? 1 : 0);
        }
    }

    /// <summary>
    /// Mirror ClientRpcs are sent from the server, so this must run there; it passes the hit on to
    /// all clients.
    /// </summary>
    public void RequestHitSword(Vector3 point, int material, bool isFireSword)
    {
        RpcHitSword(point, material, isFireSword);
    }

    [ClientRpc]
    void RpcHitSword(Vector3 point, int material, bool isFireSword)
    {
        {
            // Fire-look hits use the flame slash effect, and each effect gets a random rotation
            // about the z axis.
            var sword = SpriteFx.Pool.Spawn(isFireSword? slashFx_FirePrefab : slashFxPrefab, point);
            sword.SetRotation(new Vector3(0, 0, Random.Range(0, 360)));
        }

        if (!slashSoundEvent.IsNull)
        {
            // Material sets the FMOD parameter; releasing right after start lets the event play to
            // the end and then free itself.
            var instance = RuntimeManager.CreateInstance(slashSoundEvent);
            instance.setParameterByName("Material", material);
            instance.set3DAttributes(point.To3DAttributes());
            instance.start();
            instance.release();
        }
    }
}
