/*
 * A katana addon that spawns a networked ghost next to the owner and destroys it when the addon is
 * disabled. It keeps the ghost with the owner on teleports. On the server it drives an effect HUD
 * entry from the ghost's dash-attack cooldown, flashing it when the ghost is ready and filling it
 * as the cooldown runs. The localization keywords also show that cooldown length.
 */
using System.Collections.Generic;
using UnityEngine;
using Mirror;
using FMODUnity;
using UnityObject = UnityEngine.Object;

public class WeaponAddonKatana_SummonGhost : WeaponAddonCommon_Status
{
	[Header("Ghost")]
	public GameObject ghostPrefab;

	private KatanaGhost summonedGhost;
	/// <summary>
	/// Last integer percent sent to the HUD; starts at 0.
	/// </summary>
	private int prevValue;

	/// <summary>
	/// Starts true so the first ready frame does not count as a change and does not flash.
	/// </summary>
	bool prevCanDashAttack = true;

	public override Loc.KeywordValue[] BuildKeywords()
	{
		List<Loc.KeywordValue> keywords = new List<Loc.KeywordValue>(base.BuildKeywords());
		if (ghostPrefab != null)
		{
			KatanaGhost ghost = ghostPrefab.GetComponent<KatanaGhost>();
			if (ghost != null)
			{
				// Formats the ghost's cooldown with at most one decimal, e.g. 3.0 as "3" and 2.5
				// as "2.5".
				keywords.Add(new Loc.KeywordValue("TIME", ghost.dashAttackIntervalTimer.time.ToString("0.#")));
			}
		}
		return keywords.ToArray();
	}

	protected override void OnEnableAddon()
	{
		base.OnEnableAddon();

		parent.Networkowner.unitAvatar.OnSetPositionServerside += HandleTeleport;

		// spawn a ghost for the katana
		if (ghostPrefab != null)
		{
			var katana = parent as WeaponSimple_Katana;
			if (katana != null)
			{
				// The ghost spawns at the owner's position and is bound to this katana before
				// NetworkServer.Spawn, so the binding exists before spawning.
				var temp = UnityObject.Instantiate(ghostPrefab, parent.Networkowner.transform.position, Quaternion.identity);
				if (temp.TryGetComponent<KatanaGhost>(out var ghost))
				{
					summonedGhost = ghost;
					summonedGhost.SetWeapon(katana);
				}
				NetworkServer.Spawn(temp);

				parent.Networkowner.unitAvatar.CreateEffectHUD("KATANAGHOST", "KatanaGhost");
			}
		}
	}

	protected override void OnDisableAddon()
	{
		base.OnDisableAddon();

		parent.Networkowner.unitAvatar.OnSetPositionServerside -= HandleTeleport;

		// Unity's null check also covers a ghost that has already been destroyed.
		if (summonedGhost)
		{
			NetworkServer.Destroy(summonedGhost.gameObject);
			summonedGhost = null;
		}

		parent.Networkowner.unitAvatar.DestroyEffectHUD("KatanaGhost");
	}

	private void HandleTeleport(Vector3 position, bool teleport)
	{
		if (teleport && summonedGhost)
		{
			// Only teleports move the ghost; normal position updates leave it to follow on its
			// own.
			summonedGhost.transform.position = position;
		}
	}

	private void Update()
	{
		if (isServer && isEnabled && summonedGhost && parent && parent.Networkowner)
		{
			// The HUD is flashed and cleared only on the change to ready, not every frame the
			// ghost is ready.
			bool canDashAttack = summonedGhost.CanDashAttack;
			if (canDashAttack != prevCanDashAttack)
			{
				if (canDashAttack)
				{
					parent.Networkowner.unitAvatar.SetEffectHUDFlash("KatanaGhost");
					parent.Networkowner.unitAvatar.SetEffectHUDFillAmount("KatanaGhost", 0.0f);
				}
				prevCanDashAttack = canDashAttack;
			}

			if (!canDashAttack)
			{
				// Truncated to whole percent so the HUD gets at most one update per percent: a
				// ratio of 0.374 gives 37 and a fill of 0.63.
				int value = (int)(summonedGhost.dashAttackIntervalTimer.Ratio * 100);
				if (value != prevValue)
				{
					parent.Networkowner.unitAvatar.SetEffectHUDFillAmount("KatanaGhost", 1.0f - (value / 100.0f));
					prevValue = value;
				}
			}
		}
	}
}
