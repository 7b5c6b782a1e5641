/*
 * Places a golem part beside its owner on clients. It uses an offset reserved from the owner when
 * the effect is enabled, and hands the slot back by index when the effect is disabled. The
 * offset's x moves the part and its y raises the body.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using FMOD.Studio;
using FMODUnity;
using XNode;
using Cysharp.Threading.Tasks;
using Mirror;

public class Charm_GolemPart : Charm_Golem
{
	public SpriteRenderer body;

	[SyncVar]
	public Vector2 positionOffset;

	private int reservedIdx = -1;

	protected Vector2 gunRecoilOffset;

	private void LateUpdate()
	{
		if (base.isClient)
		{
			if (IsEffectEnabled && NetworkAvatar)
			{
				base.transform.position = (Vector2)NetworkAvatar.transform.position + new Vector2(positionOffset.x, -0.001f);
				body.transform.localPosition = gunRecoilOffset + new Vector2(0f, positionOffset.y);
			}
			else
			{
				// Disabled or ownerless parts are parked far off-screen rather than deactivated.
				base.transform.position = new Vector3(-1000f, -1000f);
			}
		}
	}

	protected override void OnEnabledEffect()
	{
		base.OnEnabledEffect();
		positionOffset = NetworkAvatar.IssueGolemCharmOffset(out reservedIdx);
	}

	protected override void OnDisabledEffect()
	{
		base.OnDisabledEffect();
		NetworkAvatar.ReturnGolemCharmOffset(reservedIdx);
	}
}
