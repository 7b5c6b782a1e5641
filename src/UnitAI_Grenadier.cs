/*
 * Controls a grenade thrower in one of two modes. Without random patrol, it walks the path until
 * the target is in line of sight and within tryAttackRange, then stands and throws each time the
 * attack timer is ready. With random patrol, it reacts to the target only once the timer is ready
 * and wanders between throws. When randomPatrolStartTimer fires it moves in a random direction
 * until randomPatrolTimer fires, and EndRandomPatrol then stops it and gives both timers a random
 * head start.
 */
using UnityEngine;

public class UnitAI_Grenadier : UnitAI_NewBasic
{
	private bool canAttack;

	private Unit_Grenadier grenadier;

	[Header("Grenadier")]
	public float tryAttackRange = 6f;

	public Timer tryAttackTimer = new Timer(3f);

	private Timer raycastTimer = new Timer(0.166f);

	public bool canMoveWhileAttack;

	[Header("랜덤 움직임")]
	public bool enabledRandomPatrol;

	public Timer randomPatrolStartTimer = new Timer(4f);

	public Timer randomPatrolTimer = new Timer(1.5f);

	private bool randomPatrol;

	protected override void Awake()
	{
		base.Awake();
		grenadier = GetComponent<Unit_Grenadier>();
		tryAttackTimer.Ratio = Random.Range(0f, 0.7f);
	}

	protected override void OnAIUpdate_FoundEnemy()
	{
		base.OnAIUpdate_FoundEnemy();
		if (grenadier.IsAttacking)
		{
			return;
		}
		float attackSpeed = (float)(100 + Avatar.GetBonusAttackSpeed()) / 100f;
		tryAttackTimer.AddTimer(Time.deltaTime * attackSpeed);
		Vector2 toTarget = CurrentTarget.transform.position - base.transform.position;
		if (raycastTimer.Update(Time.deltaTime))
		{
			if ((bool)Physics2D.Raycast(transform.position, toTarget.normalized, toTarget.magnitude, CombatManager.TileLayerMask))
				canAttack = false;
			else
				canAttack = true;
		}

		if (!enabledRandomPatrol)
		{
			// Blocked or beyond range, for example 7 away with the default 6, the unit keeps
			// walking and does not throw.
			if (!canAttack || toTarget.magnitude > tryAttackRange)
			{
				if (IsPathAvailable)
				{
					Vector2 toPathNode = CurrentPathNode - transform.position;
					if (toPathNode.magnitude < 0.5f)
					{
						MoveNextPathNode();
						return;
					}

					Avatar.Move(toPathNode);
					return;

				}

				Avatar.Move(toTarget);
				return;

			}

			if (canAttack)
			{
				Avatar.Stop();
				if (tryAttackTimer.Update(0f))
				{
					tryAttackTimer.Ratio = Random.Range(0f, 0.3f);
					grenadier.Attack();
				}
			}
		}
		else
		{
			if (tryAttackTimer.Check())
			{
				// Without canMoveWhileAttack, range is not tested here, so a clear line alone lets
				// it throw.
				if (!canAttack || (canMoveWhileAttack && toTarget.magnitude > tryAttackRange))
				{
					if (randomPatrol)
					{
						EndRandomPatrol();
					}

					if (IsPathAvailable)
					{
						Vector2 toPathNode = CurrentPathNode - transform.position;
						if (toPathNode.magnitude < 0.5f)
						{
							MoveNextPathNode();
						}
						else
						{
							Avatar.Move(toPathNode);
						}
					}
					else
					{
						Avatar.Move(toTarget);
					}
				}
				else if (tryAttackTimer.Update(0f))
				{
					Avatar.Stop();
					tryAttackTimer.Ratio = Random.Range(0f, 0.3f);
					grenadier.Attack();
				}
			}

			if (randomPatrol)
			{
				if (randomPatrolTimer.Update(Time.deltaTime))
				{
					EndRandomPatrol();
				}
				return;
			}

			// With canMoveWhileAttack, a ready attack timer suppresses wandering, so the chase
			// above is not overridden by a random move.
			if ((canMoveWhileAttack && tryAttackTimer.Check()) || !randomPatrolStartTimer.Update(Time.deltaTime))
			{
				return;
			}

			Avatar.Move(Random.insideUnitCircle);
			randomPatrol = true;
		}
	}

	private void EndRandomPatrol()
	{
		Avatar.Stop();
		randomPatrol = false;
		randomPatrolStartTimer.Ratio = Random.Range(0f, 0.5f);
		randomPatrolTimer.Ratio = Random.Range(0f, 0.3f);
	}
}
