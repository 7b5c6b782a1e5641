/*
 * Drives a pooled projectile that holds a ring of orbiting planets, each firing bullets at a
 * shared target until a lifetime timer despawns it. On the server, OnSpawnFinalized reads the
 * owner's "PLANET" charms to set the planet count, each planet's radius, angle and speed, a fire
 * timer per planet, and the per-bullet damage. Each frame OnUpdateServer advances the angles,
 * mirrors them into synced short lists and fires bullets. Clients build planet objects from the
 * synced radius list and place them every frame from the synced angles; the server uses its float
 * lists instead.
 */
using FMODUnity;
using Mirror;
using System.Collections.Generic;
using UnityEngine;
using System.Runtime.InteropServices;

public class SpecialProjectile_PlanetaryZone : ProjectileBase, IMPRelatedProjectile
{
    private int hitCount;

    [Header("Main Elements")]
    public string damageId = "";
    public Vector3 motionDataBegin = Vector3.zero;
    public Vector3 motionDataEnd = Vector3.zero;
    public float damage;
    public int staggeringLevel = 1;
    public float externalForcePower = 2f;
    public bool canBeTransparentOnMultiplayer;
    [SyncVar]
    public UnitAvatar owner;

    public UnitAvatar Networkowner
    {
        get => owner;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref owner, 65536uL, null);
    }

    public long targetTeam;
    [SyncVar]
    public int usedMP;

    public int NetworkusedMP
    {
        get => usedMP;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref usedMP, 131072uL, null);
    }

    [SyncVar]
    public float rangeBonus;

    public float NetworkrangeBonus
    {
        get => rangeBonus;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref rangeBonus, 262144uL, null);
    }

    public EDamageFromType fromType;
    public float height;
    public EDamageElementalType elementalType;
    private System.Action<CombatBehaviour, DamageInstance, ProjectileBase> onAttack;
    private List<CombatBehaviour> sharedTarget;

    private List<CombatBehaviour> attackedInSwing = new List<CombatBehaviour>();

    [Header("Planet")]
    public Timer lifeTimer = new Timer(5f);
    public GameObject planetPrefab;
    public GameObject planetDestroyFxPrefab;
    public GameObject planetStartFxPrefab;
    public GameObject planetCenterDestroyFxPrefab;
    /// <summary>
    /// Planet i orbits at startPlanetRadius + planetRadiusInterval * i, so with the defaults the
    /// radii are 0.75, 1.5, 2.25 and so on.
    /// </summary>
    public float startPlanetRadius = 0.75f;
    public float planetRadiusInterval = 0.75f;
    public float planetSpeedMin = 60f;
    public float planetSpeedMax = 180f;
    /// <summary>
    /// Damage per bullet, computed once in OnSpawnFinalized from charm levels and owner stats.
    /// </summary>
    private float planetDamage;
    private List<float> planetRadiusList = new List<float>();
    private List<float> planetRotationAngleList = new List<float>();
    private List<float> planetRotationSpeedList = new List<float>();
    /// <summary>
    /// Synced copies of angle and radius stored as value * 70 in a short; 360 degrees encodes as
    /// 25200, within short range, and 123.4 degrees becomes 8638 and decodes to about 123.4.
    /// </summary>
    public readonly SyncList<short> planetRotationAngleList_clientSide = new SyncList<short>();
    public readonly SyncList<short> planetRadiusList_clientSide = new SyncList<short>();
    /// <summary>
    /// Planet GameObjects, kept in the same order as the synced lists so index i matches planet i.
    /// </summary>
    private List<GameObject> planetList = new List<GameObject>();

    [Header("Bullet")]
    public GameObject bulletPrefab;
    public float bulletFireInterval = 1f;
    public float bulletSearchRange = 5f;
    public StudioEventEmitter bulletFireSoundEvent;
    /// <summary>
    /// One fire timer per planet, indexed like planetList.
    /// </summary>
    private List<Timer> bulletFireTimerList = new List<Timer>();
    /// <summary>
    /// Counts bullets fired since the last retarget; once it reaches the planet count the target is
    /// searched again.
    /// </summary>
    private int bulletFireCounter;
    /// <summary>
    /// Starts at motionDataEnd and is replaced by the nearest found enemy; it stays unchanged when
    /// no enemy is found.
    /// </summary>
    private Vector2 bulletTargetPosition = Vector2.zero;

    /// <summary>
    /// Stores the MP spent; a positive value turns on the MP skill damage bonus in
    /// OnSpawnFinalized.
    /// </summary>
    public void SetUsedMP(int usedMP)
    {
        this.usedMP = usedMP;
    }

    public override int HitCount => hitCount;

    void Awake()
    {
        // Registered once per instance, so a pooled object that is reused keeps a single
        // subscription.
        planetRadiusList_clientSide.Callback += OnPlanetRadiusListChanged;
    }

    public override void OnStopClient()
    {
        base.OnStopClient();

        if (SpriteFx.Pool != null)
        {
            // Plays a burst at the centre and at each remaining planet, then destroys the planets
            // so none outlive the projectile on this client.
            SpriteFx.Pool.Spawn(planetCenterDestroyFxPrefab, transform.position);

            foreach (var planet in planetList)
            {
                if (planet != null)
                {
                    SpriteFx.Pool.Spawn(planetDestroyFxPrefab, planet.transform.position);
                    Destroy(planet);
                }
            }
            planetList.Clear();
        }
    }

    private void OnPlanetRadiusListChanged(SyncList<short>.Operation op, int itemIndex, short oldItem, short newItem)
    {
        // Ignores which operation happened and only reconciles counts: surplus planets are removed
        // from the end and missing ones are created, so changes to existing radii are left to the
        // per-frame placement.
        if (planetList.Count != planetRadiusList_clientSide.Count)
        {
            for (int i = planetList.Count - 1; i >= planetRadiusList_clientSide.Count; i--)
            {
                if (planetList[i] != null)
                {
                    Destroy(planetList[i]);
                }
                SpriteFx.Pool.Spawn(planetDestroyFxPrefab, planetList[i].transform.position);
                planetList.RemoveAt(i);
            }

            for (int i = planetList.Count; i <  planetRadiusList_clientSide.Count; i++)
            {
                var planetObject = Instantiate(planetPrefab, transform);
                float clientRad = 0;
                float clientRadius = 0;
                if (planetRotationAngleList_clientSide.Count > i)
                {
                    // Decodes the synced fixed-point values back to degrees and world units by
                    // dividing by 70.
                    clientRad = planetRotationAngleList_clientSide[i] / 70f;
                }
                if (planetRadiusList_clientSide.Count > i)
                {
                    clientRadius = planetRadiusList_clientSide[i] / 70f;
                }
                var clientAngle = BratavexUtility.GetVector2FromAngle(clientRad);
                // Squashes the vertical axis to 55% so the circular orbit appears as a flattened
                // ellipse.
                planetObject.transform.localPosition = new Vector3(clientAngle.x, clientAngle.y * 0.55f, 0) * clientRadius;
                planetList.Add(planetObject);

                SpriteFx.Pool.Spawn(planetStartFxPrefab, planetObject.transform.position);
            }
        }
    }

    void Update()
    {
        if (isServer)
        {
            OnUpdateServer();
        }
        // Runs on every instance, including the host, so planets are positioned everywhere.
        OnUpdateClient();
    }

    protected virtual void OnUpdateClient()
    {
        // The server reads its full-precision float lists, while pure clients read the decoded
        // synced shorts; either side does nothing until its lists hold data.
        if (isServer)
        {
            if(planetRotationAngleList.Count == 0 || planetRadiusList.Count == 0) return;
        }
        else
        {
            if (planetRotationAngleList_clientSide.Count == 0 || planetRadiusList_clientSide.Count == 0) return;
        }

        for (int i = 0; i < planetList.Count; i++)
        {
            float clientRad = 0;
            float clientRadius = 0;
            if (isServer)
            {
                if (planetRotationAngleList.Count > i)
                {
                    clientRad = planetRotationAngleList[i];
                }
                if (planetRadiusList.Count > i)
                {
                    clientRadius = planetRadiusList[i];
                }
            }
            else
            {
                if (planetRotationAngleList_clientSide.Count > i)
                {
                    clientRad = planetRotationAngleList_clientSide[i] / 70f;
                }
                if (planetRadiusList_clientSide.Count > i)
                {
                    clientRadius = planetRadiusList_clientSide[i] / 70f;
                }
            }
            
            var clientAngle = BratavexUtility.GetVector2FromAngle(clientRad);
            // Sets a world position each frame relative to the projectile, so planets follow it as
            // it moves.
            planetList[i].transform.position = transform.position + new Vector3(clientAngle.x, clientAngle.y * 0.55f, 0) * clientRadius;
        }

    }

    protected virtual void OnUpdateServer()
    {
        // The lifetime check comes first, so no rotation or firing happens on the frame the zone
        // despawns.
        if (lifeTimer.Update(Time.deltaTime))
        {
            Despawn();
            return;
        }

        // Waits until all five per-planet lists have the same length, since the loops below index
        // them together.
        if (planetRadiusList.Count != planetRadiusList_clientSide.Count || planetRadiusList.Count != planetRotationAngleList.Count ||
            planetRotationAngleList.Count != planetRotationAngleList_clientSide.Count || planetRotationAngleList.Count != planetRotationSpeedList.Count)
        {
            return;
        }

        for (int i = 0; i < planetRotationAngleList.Count; i++)
        {
            planetRotationAngleList[i] += planetRotationSpeedList[i] * Time.deltaTime;
            // A single subtraction is enough because speeds of 60 to 180 degrees per second move
            // only a few degrees per frame.
            if (planetRotationAngleList[i] > 360f)
            {
                planetRotationAngleList[i] -= 360f;
            }

            // Writing into the SyncList each frame is what sends the new angle to clients.
            planetRotationAngleList_clientSide[i] = (short)(planetRotationAngleList[i] * 70f);
        }

        for (int i = 0; i < bulletFireTimerList.Count; i++)
        {
            if (bulletFireTimerList[i].Update(Time.deltaTime) == true)
            {
                // Bullets start at planet i, so timer i needs a matching entry in planetList.
                var originalPosition = planetList[i].transform.position;
                var targetPosition = bulletTargetPosition;

                // Spawn part
                var spawnedBullet = Bullet.Pool.Spawn(bulletPrefab, originalPosition, canBeTransparentOnMultiplayer, fromType, damageId, planetDamage * defaultDamageRatio,
                    staggeringLevel, externalForcePower, owner, owner.GetHostileFactionLayers(fromType), height, originalPosition, targetPosition, sharedTarget,
                    onAttack, rangeBonus, elementalType, true);

                // Copies this projectile's swing and critical modifiers onto the bullet; the
                // multiplier is compounded while the others are added.
                spawnedBullet.swingMultiplier = swingMultiplier;
                spawnedBullet.additionalCriticalChancePercent += additionalCriticalChancePercent;
                spawnedBullet.additionalCriticalDamageRate += additionalCriticalDamageRate;
                spawnedBullet.additionalCriticalDamageMultiplier *= additionalCriticalDamageMultiplier;
                spawnedBullet.additionalDamagePercent += additionalDamagePercent;
                spawnedBullet.ignoreDefense += ignoreDefense;
                spawnedBullet.swingId = swingId;

                bulletFireCounter++;
                RpcPlayBulletFireSound();
            }
        }

        // With three planets the target is refreshed after every three shots; with no planets 0 >=
        // 0 holds and the search runs every frame.
        if (bulletFireCounter >= planetList.Count)
        {
            bulletFireCounter = 0;
            SearchBulletTarget();
        }
    }

    [ClientRpc]
    void RpcPlayBulletFireSound()
    {
        if (bulletFireSoundEvent)
        {
            bulletFireSoundEvent.Play();
        }
    }


    public override void Initialize(bool canBeTransparentOnMultiplayer, EDamageFromType fromType, string damageId, float damage, int staggeringLevel, float externalForcePower, UnitAvatar owner, long targetTeam, float height, Vector2 motionDataBegin, Vector2 motionDataEnd, List<CombatBehaviour> sharedTarget, System.Action<CombatBehaviour, DamageInstance, ProjectileBase> onAttack, float rangeBonus, EDamageElementalType elementalType)
    {
        this.canBeTransparentOnMultiplayer = canBeTransparentOnMultiplayer;
        this.fromType = fromType;
        this.damageId = damageId;
        this.damage = damage;
        this.owner = owner;
        this.staggeringLevel = staggeringLevel;
        this.externalForcePower = externalForcePower;
        this.targetTeam = targetTeam;
        this.height = height;
        this.motionDataBegin = motionDataBegin;
        this.motionDataEnd = motionDataEnd;
        this.sharedTarget = sharedTarget;
        this.onAttack = onAttack;
        this.rangeBonus = rangeBonus;
        this.elementalType = elementalType;
        // The projectile sits at the start point, and the end point serves as the first bullet
        // target until a search finds an enemy.
        transform.position = motionDataBegin;
        bulletTargetPosition = motionDataEnd;
    }

    public override void OnSpawn()
    {
        attackedInSwing.Clear();
    }

    protected readonly RaycastHit2D[] hits = new RaycastHit2D[30];

    public override void OnSpawnFinalized()
    {
        // A missing owner or one that is not a PlayerAvatar despawns the projectile straight away,
        // since planets and damage come from the player's inventory.
        if (owner != null)
        {
            PlayerAvatar playerAvatar = owner as PlayerAvatar;

            if (playerAvatar != null)
            {
                int planetCount = 0;
                int grade = 0;

                // Every charm in the "PLANET" category adds its level, capped at maxLevel, to
                // grade; only Charm_SummonGreenBat charms add a planet.
                List<NewItemOwnInstance> relatedCharms = playerAvatar.Inventory.FindItemByCategory("PLANET");

                if (relatedCharms.Count > 0)
                {
                    foreach (var item in relatedCharms)
                    {
                        var charm = item.Charm;
                        if (charm)
                        {
                            if (charm is Charm_SummonGreenBat)
                            {
                                planetCount++;
                            }
                            int level = Mathf.Min(charm.DisplayedLevel, charm.maxLevel);

                            grade += level;
                        }
                    }
                }


                if (planetCount > 0)
                {
                    for (int i = 0; i < planetCount; i++)
                    {
                        planetRadiusList.Add(startPlanetRadius + planetRadiusInterval * i);
                        planetRotationAngleList.Add(Random.Range(0f, 360f));
                        planetRotationSpeedList.Add(Random.Range(planetSpeedMin, planetSpeedMax));

                        planetRotationAngleList_clientSide.Add((short)(planetRotationAngleList[i] * 70f));
                        planetRadiusList_clientSide.Add((short)(planetRadiusList[i] * 70f));

                        Timer timer = new Timer(bulletFireInterval);
                        // Randomizes each timer's starting Ratio within 0 to 0.75 so the planets
                        // do not all fire on the same frame.
                        timer.Ratio = Random.Range(0f, 0.75f);

                        bulletFireTimerList.Add(timer);
                    }
                }

                // Base damage is five per grade, at least 1; each percentage bonus compounds on
                // the running total, so grade 3 gives 15, a 20% weapon bonus makes 18 and a 10%
                // special bonus makes 19.8.
                planetDamage = Mathf.Max(1, grade * 5);
                planetDamage += planetDamage * owner.GetCustomStat(ECustomStat.WeaponDamageBonus) / 100f;
                planetDamage += planetDamage * owner.GetCustomStat(ECustomStat.SpecialAttackDamageBonus) / 100f;

                if (usedMP > 0)
                {
                    planetDamage += planetDamage * (owner.GetCustomStatUnsafe("MPSKILLDAMAGE") / 100f);
                }

                planetDamage += planetDamage * (owner.GetCustomStat(ECustomStat.FinalWeaponDamage) / 100f);
            }
            else
            {
                Despawn();
            }
        }
        else
        {
            Despawn();
        }
    }

    public override void DestroySelf(bool forceDestroy)
    {
        Despawn();
    }

    public override void OnDespawn()
    {
        // Clears per-spawn state so a pooled instance starts empty; clearing the synced radius
        // list also lets clients remove their planet objects through the change callback.
        hitCount = 0;
        onAttack = null;

        planetRadiusList.Clear();
        planetRotationAngleList.Clear();
        planetRotationSpeedList.Clear();

        planetRadiusList_clientSide.Clear();
        planetRotationAngleList_clientSide.Clear();

        bulletFireTimerList.Clear();
    }

    private void SearchBulletTarget()
    {
        // The range is passed squared; if no target is found, bullets keep aiming at the previous
        // point.
        UnitAvatar targetAvatar = PlayerInputController.SearchTargetNearestPoint(owner, transform.position, bulletSearchRange * bulletSearchRange);
        if (targetAvatar != null)
        {        
            bulletTargetPosition = targetAvatar.transform.position;
        }
    }
}
