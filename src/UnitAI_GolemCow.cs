/*
 * Moves a charging unit toward its target until a raycast against tiles finds the line clear. It
 * then stands and charges each time the attack timer, filled at a rate scaled by bonus attack
 * speed, is ready.
 */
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
		float attackSpeedScale = (float)(100 + Avatar.GetBonusAttackSpeed()) / 100f;
		tryAttackTimer.AddTimer(Time.deltaTime * attackSpeedScale);
		Vector2 toTarget = CurrentTarget.transform.position - base.transform.position;
		if (raycastTimer.Update(Time.deltaTime))
		{
			// Rechecked only when raycastTimer fires; canAttack starts false, so the unit first
			// walks toward the target.
			if ((bool)Physics2D.Raycast(transform.position, toTarget.normalized, toTarget.magnitude, CombatManager.TileLayerMask))
				canAttack = false;
			else
				canAttack = true;
		}

		if (!canAttack)
		{
			if (IsPathAvailable)
			{
				Vector2 toPathNode = CurrentPathNode - transform.position;
				// Within 0.5 of the current node it advances to the next node and skips moving for
				// this frame.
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
				golemCow.ChargeAttack();
			}
		}
	}
}
