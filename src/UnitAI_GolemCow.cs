using UnityEngine;

public class UnitAI_GolemCow : UnitAI_NewBasic
{
	private bool canAttack;
	public Timer tryAttackTimer = new Timer(3f);
	private Unit_GolemCow golemCow;
	private Timer raycastTimer = new Timer(0.166f);
	protected override void Awake()
	{
		base.Awake();
		golemCow = GetComponent<Unit_GolemCow>();
		tryAttackTimer.Ratio = Random.Range(0f, 0.7f);
	}

	protected override void OnAIUpdate_FoundEnemy()
	{
		base.OnAIUpdate_FoundEnemy();
		if (golemCow.IsAttacking)
		{
			return;
		}
		float num = (float)(100 + Avatar.GetBonusAttackSpeed()) / 100f;
		tryAttackTimer.AddTimer(Time.deltaTime * num);
		Vector2 vector = CurrentTarget.transform.position - base.transform.position;
		if (raycastTimer.Update(Time.deltaTime))
		{
			if ((bool)Physics2D.Raycast(transform.position, vector.normalized, vector.magnitude, CombatManager.TileLayerMask))
				canAttack = false;
			else
				canAttack = true;
		}

		// Without line of sight the unit walks the path toward the target and never attacks.
		if (!canAttack)
		{
			if (IsPathAvailable)
			{
				Vector2 vector2 = CurrentPathNode - transform.position;
				if (vector2.magnitude < 0.5f)
				{
					MoveNextPathNode();
					return;
				}

				Avatar.Move(vector2);
				return;
			}

			Avatar.Move(vector);
			return;

		}

		// With line of sight it always stops and waits for the timer, never closing further.
		if (canAttack)
		{
			Avatar.Stop();
			if (tryAttackTimer.Update(0f))
			{
				tryAttackTimer.Ratio = Random.Range(0f, 0.3f);
				golemCow.ChargeAttack();
			}
		}
	}
}
