/*
 * Shows eight fireballs circling the caster, then fires them one at a time at a target. On start,
 * fireBallList (synced to clients) gets eight unit directions, and fireBallIndexList gets their
 * indices. The damage is computed once. The server waits in phase 0, then picks a target and
 * shuffles the firing order. In phase 1 it fires one randomly chosen ball per fireTimer tick and
 * removes that ball from both lists. Clients spin the ring, grow its radius and place a dummy
 * sprite per remaining ball. The sync-list callback shows or hides those sprites and sets their
 * opacity.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public class ActiveSkill_Ball : ActiveSkill
{
    [Header("Attack Phase")]
    public int attackPhase = 0;


    /// <summary>
    /// Ring rotation in degrees, applied as the z rotation. Clients advance it every frame by
    /// curRotateSpeed.
    /// </summary>
    [SyncVar]
    public float currentAngle;
    /// <summary>
    /// Degrees per second at the start of the spin. Update eases this to zero across rotateTimer,
    /// so at ratio 0.5 the ring turns at -100.
    /// </summary>
    public float rotateSpeed = -200f;
    private float curRotateSpeed;
    public Timer rotateTimer = new Timer(1f, false, false);

    
	public override int GetPossibleMaxLevel()
	{
		return Mathf.Max(base.GetPossibleMaxLevel(), defaultDamageByLevel.Length, damagePercentByLevel.Length, criticalChanceBonusByLevel.Length); 
	}

	/// <summary>
	/// Holds one unit direction per ball still in the ring. Entry i drives dummyBallList[i], so
	/// removing an entry shifts every later sprite assignment down by one.
	/// </summary>
	public readonly SyncList<Vector2> fireBallList = new SyncList<Vector2>();
    public GameObject ballPrefab;
    Vector2 castDir = Vector2.zero;

    // locals
    [Header("Damage")]
    public float[] defaultDamageByLevel = new float[] { 16, 18, 20 };
    public float[] damagePercentByLevel = new float[] { 150, 160, 170 };
    public int[] criticalChanceBonusByLevel = new int[] { 10, 16, 22, 30 };
    public string relatedDamage = "FireDamage";
    public string damageId = "Skill_FireBall";
    public float damageMultiplierByPower = 1f;

    // privates
    float calculatedDamage = 0;


    Timer durationTimer = new Timer(10);
    Vector2 fireTargetPos = Vector2.zero;

    public Timer waitTimer = new Timer(1f, false, false);
    Timer fireTimer = new Timer(0.05f);


    [Header("Dummy Ball")]
    public List<SpriteRenderer> dummyBallList = new List<SpriteRenderer>();
    public SpriteRenderer dummyBallPrefab;

    public int staggeringLevel = 50;

    /// <summary>
    /// The ring radius grows from 0 toward this value at dummyBallRadiusSpeed per second, so
    /// reaching 1.5 at speed 3 takes half a second.
    /// </summary>
    public float dummyBallRadius = 1.5f;
    public float dummyBallRadiusSpeed = 3f;
    private float curDummyBallRadius = 0;

    /// <summary>
    /// The sprites are created as inactive children, so they follow the ring's position and
    /// rotation. The list callback turns them on when balls exist.
    /// </summary>
    private void Awake()
	{
		fireBallList.Callback += OnFireBallListChanged;
		for (int i = 0; i < 16; i++)
        {
			SpriteRenderer cp = Instantiate(dummyBallPrefab, transform);
			cp.gameObject.SetActive(false);
			dummyBallList.Add(cp);
		}
	}
	private void OnDestroy()
	{
		fireBallList.Callback -= OnFireBallListChanged;
		foreach (SpriteRenderer r in dummyBallList)
		{
			if (r)
			{
				Destroy(r);
			}
		}
	}
	/// <summary>
	/// The firing order, as indices into fireBallList. It is shuffled when phase 1 begins, and
	/// entry 0 is always the next ball to fire.
	/// </summary>
	private List<int> fireBallIndexList = new List<int>();

    protected override void Update()
	{
		base.Update();

		if (isServer)
        {
            if (attackPhase == 0)
            {
			    if (waitTimer.Update(Time.deltaTime))
                {
                    attackPhase = 1;
					fireBallIndexList.Shuffle();
					if (NetworkCaster)
					{
						// The target is the nearest unit within 5 of the cast point. Otherwise it
						// is a point 10 units along the caster's looking direction. Without a
						// caster, it is 10 units along castDir from the cast start.
						UnitAvatar target = PlayerInputController.SearchTargetNearestPoint(NetworkCaster, CastTargetPos, 5f);
						if (target != null)
						{
							fireTargetPos = target.transform.position;
						}
						else
						{
							fireTargetPos = (Vector2)NetworkCaster.transform.position + (NetworkCaster.CurrentLookingPosition - (Vector2)NetworkCaster.transform.position).normalized * 10;
						}
					}
					else
					{
						fireTargetPos = (Vector2)CastStartPos + castDir * 10;
					}
				}
            }
            else if (attackPhase == 1)
            {
                if (fireTimer.Update(Time.deltaTime))
                {
                    if (fireBallList.Count > 0)
                    {
                        int index = fireBallIndexList[0];

						// The sprite sits CastStartHeight above the caster, so that height is
						// subtracted here. The bullet receives the height as its own argument.
						Vector3 spawnPos = dummyBallList[index].transform.position - Vector3.up * CastStartHeight;
						bool isPlayer = false;

						if (NetworkCaster is PlayerAvatar)
							isPlayer = true;

						// A dead caster spawns no bullet, but the ball is still removed below, so
						// the ring keeps emptying on schedule.
						if (!NetworkCaster.IsDead)
                        {
                            Bullet bullet = Bullet.Pool.Spawn(ballPrefab, spawnPos, isPlayer, EDamageFromType.Magic, damageId, calculatedDamage, staggeringLevel, 1, NetworkCaster, NetworkCaster.GetHostileFactionLayers(EDamageFromType.Magic), CastStartHeight, spawnPos, fireTargetPos, null, null, 0, EDamageElementalType.Fire);
                            bullet.additionalCriticalChancePercent += ArrayExtensions.SafeRandomAccess(criticalChanceBonusByLevel, Level);
                            OnCreateProjectile?.Invoke(bullet);
					    }

						// Removing an entry shifts later entries down by one, so every stored
						// index above it is lowered to keep pointing at the same ball. Example:
						// firing index 3 from order [3, 5, 0] leaves [4, 0].
						fireBallList.RemoveAt(index);
					    for (int i = 0; i < fireBallIndexList.Count; i++)
					    {
						    if (fireBallIndexList[i] > index)
						    {
							    fireBallIndexList[i] -= 1;
						    }
					    }
					    fireBallIndexList.RemoveAt(0);
                    }
                    else
                    {
                        durationTimer.SetTimer(1000f);
                    }
                }
            }

			// This check runs in every phase, so durationTimer ends the skill even during the wait
			// or the firing. After the last ball it is set to 1000 first.
			if (durationTimer.Update(Time.deltaTime))
			{
				Despawn();
			}
		}

		if (isClient)
        {
            // The speed is interpolated from rotateSpeed to zero by the timer's ratio, which slows
            // the spin over rotateTimer's length.
            curRotateSpeed = Mathf.Lerp(rotateSpeed, 0f, rotateTimer.Ratio);
			rotateTimer.AddTimer(Time.deltaTime);
			currentAngle += Time.deltaTime * curRotateSpeed;

            curDummyBallRadius = Mathf.MoveTowards(curDummyBallRadius, dummyBallRadius, Time.deltaTime * dummyBallRadiusSpeed);

			// Keeps the ring above the caster at CastStartHeight. Without a caster, the ring is
			// parked at (-200, 0, 0).
			transform.position = NetworkCaster ? NetworkCaster.transform.position + Vector3.up * CastStartHeight : new Vector3(-200, 0, 0);
            transform.rotation = Quaternion.Euler(0, 0, currentAngle);

            // Each local position is the ball's direction times the current radius, and the parent
            // rotation then turns the whole ring.
            for (int i = 0; i < fireBallList.Count; i++)
            {
                SpriteRenderer dummyBall = dummyBallList[i];
                if (dummyBall)
                {
                    dummyBall.transform.localPosition = fireBallList[i] * curDummyBallRadius;
                }
            }
        }
	}

    public override Loc.KeywordValue[] BuildKeywords(int level)
    {
        KeywordEntity damageEntity = KeywordDatabase.GetEntity(relatedDamage);
        var list = new List<Loc.KeywordValue>() {
            new Loc.KeywordValue("STAT", damageEntity.Name),
            new Loc.KeywordValue("DEFAULT_DAMAGE", ArrayExtensions.SafeRandomAccess(defaultDamageByLevel, level).ToString()),
            new Loc.KeywordValue("SCALE_DAMAGE", ArrayExtensions.SafeRandomAccess(damagePercentByLevel, level).ToString()),
            new Loc.KeywordValue("CRIT", ArrayExtensions.SafeRandomAccess(criticalChanceBonusByLevel, level).ToString())
        };
        return list.ToArray();
    }
    protected override void OnStartMagic()
    {
        base.OnStartMagic();
        // The server tells clients to snap the ring to the caster at cast start.
        if (isServer)
        {
			RpcSetStartPosition();
        }

		// This gives eight directions 45 degrees apart (0, 45, …, 315). Each one is paired with
		// the index it will have in fireBallList.
		float ballCount = 360/45f;
		for (int i = 0; i < ballCount; i++)
		{
			fireBallList.Add(BratavexUtility.GetVector2FromAngle(45 * i));
			fireBallIndexList.Add(i);
		}

        curRotateSpeed = rotateSpeed;
        // castDir is used only as the fallback aim when there is no caster at target-selection
        // time.
        castDir = (CastTargetPos - CastStartPos).normalized;

		float damage = ArrayExtensions.SafeRandomAccess(defaultDamageByLevel, Level) + NetworkCaster.GetCustomStat(relatedDamage) * ArrayExtensions.SafeRandomAccess(damagePercentByLevel, Level) * 0.01f;
		damage += damage * (NetworkCaster.GetCustomStat(ECustomStat.MagicDamageBonus) * 0.01f);
		damage += damage * (MpSkillDamage * 0.01f);

        if (Cost > 0)
        {
			float mpCostRatio = Cost / 10f;
			float bonusByMp = damage * (mpCostRatio * (NetworkCaster.GetCustomStatUnsafe("MAGICMP") * 0.01f));
			damage += bonusByMp;
		}
		
        damage *= power;
		calculatedDamage = damage;
	}

	[ClientRpc]
    public void RpcSetStartPosition()
    {
		transform.position = NetworkCaster ? NetworkCaster.transform.position + Vector3.up * CastStartHeight : new Vector3(-200, 0, 0);
		transform.rotation = Quaternion.Euler(0, 0, currentAngle);
	}

    public override string GetEffectString(int level, bool calculateWithAP, float ap)
    {
        // Example: ap 30 with damageMultiplierByPower 1 fills DAMAGE with "30".
        string damageString = (ap * damageMultiplierByPower).ToString();
        return Loc.Convert(base.GetEffectString(level, calculateWithAP, ap), new Loc.KeywordValue("DAMAGE", damageString));
    }

    /// <summary>
    /// Hides all sprites, then shows one per remaining ball, so sprite visibility always matches
    /// the list length after any change.
    /// </summary>
    void OnFireBallListChanged(SyncList<Vector2>.Operation op, int itemIndex, Vector2 oldItem, Vector2 newItem)
    {
        foreach (var dummyBall in dummyBallList) if (dummyBall) dummyBall.gameObject.SetActive(false);

        for (int i = 0; i < fireBallList.Count; i++)
        {
            SpriteRenderer dummyBall = dummyBallList[i];
            if (dummyBall)
            {
                dummyBall.gameObject.SetActive(true);

				var type = -1;
				// The opacity setting applies only to a player caster with an active camera
				// observer. It reads MyFX (default 0) when the caster is the observer, and
				// PartyMemberFX (default 1) otherwise.
				if (NetworkCaster && NetworkCaster is PlayerAvatar && GameCamera.Instance && GameCamera.Instance.Observer)
				{
					var sourcePlayer = NetworkCaster.netId == GameCamera.Instance.Observer.netId ? SelfType.Me : SelfType.PartyMember;

					if (sourcePlayer == SelfType.PartyMember)
					{
						type = OptionsBinding.Instance.Options.GetInt("PartyMemberFX", 1);
					}
					else if (sourcePlayer == SelfType.Me)
					{
						type = OptionsBinding.Instance.Options.GetInt("MyFX", 0);
					}
				}

				// Setting 1 gives alpha 0.5, 2 gives 0.15 and 3 makes the sprite fully
				// transparent. Any other value, including -1 and 0, leaves the colour as it is.
				switch (type)
				{
					case 1:
						dummyBall.color = new Color(1, 1, 1, 0.5f);
						break;
					case 2:
						dummyBall.color = new Color(1, 1, 1, 0.15f);
						break;
					case 3:
						dummyBall.color = new Color(1, 1, 1, 0);
						break;
				}
			}
        }
    }

	public override bool IsAttackMagic()
	{
		return true;
	}
}
