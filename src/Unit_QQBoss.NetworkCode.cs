/*
 * Carries the networked state and client-side effects of this boss unit over Mirror. A static
 * constructor registers each remote call by its signature string, and Mirror routes incoming
 * messages to the matching static InvokeUserCode_ method. Each of those methods rejects the call
 * unless a client is active, reads the arguments from the NetworkReader in signature order, and
 * passes them to an instance method that spawns warnings, effects, sounds or coroutines. The
 * Network-prefixed properties wrap the synchronized fields so that every write goes through
 * Mirror's change tracking, and some writes also run a change hook.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using FMODUnity;
using Febucci.UI;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Events;
using UnityEngine.Serialization;
using Cysharp.Threading.Tasks;
using Mirror;
using Mirror.RemoteCalls;

public partial class Unit_QQBoss : UnitAvatar, IHardPatternUnit
{
	/// <summary>
	/// Runs once per type, before any instance is used, so every remote call is registered before a
	/// message for it can arrive.
	/// </summary>
	static Unit_QQBoss()
	{
		// The two 20-slot collider buffers are static, so all instances of this boss share them.
		cachedColliders = new Collider2D[20];
		cachedLineAttackColliders = new Collider2D[20];
		// Each registration pairs a full method signature string with its dispatcher. The string
		// must match the one the sending side uses, because Mirror identifies the call by it.
		RemoteProcedureCalls.RegisterRpc(typeof(Unit_QQBoss), "System.Void Unit_QQBoss::RpcSetDeadlyState()", InvokeUserCode_RpcSetDeadlyState);
		RemoteProcedureCalls.RegisterRpc(typeof(Unit_QQBoss), "System.Void Unit_QQBoss::RpcWindmillBulletHell(System.Boolean)", InvokeUserCode_RpcWindmillBulletHell__Boolean);
		RemoteProcedureCalls.RegisterRpc(typeof(Unit_QQBoss), "System.Void Unit_QQBoss::RpcCreateDiamondExplosionFx(UnityEngine.Vector3[])", InvokeUserCode_RpcCreateDiamondExplosionFx__Vector3Array);
		RemoteProcedureCalls.RegisterRpc(typeof(Unit_QQBoss), "System.Void Unit_QQBoss::RpcCreateDiamondExplosionWarning(UnityEngine.Vector3[],System.Single)", InvokeUserCode_RpcCreateDiamondExplosionWarning__Vector3Array__Single);
		RemoteProcedureCalls.RegisterRpc(typeof(Unit_QQBoss), "System.Void Unit_QQBoss::RpcTurnOnBlinkDramaticDie()", InvokeUserCode_RpcTurnOnBlinkDramaticDie);
		RemoteProcedureCalls.RegisterRpc(typeof(Unit_QQBoss), "System.Void Unit_QQBoss::RpcCreateLineWatning(System.Int32,UnityEngine.Vector3,QQBossLineZone/EDirection,UnityEngine.Vector3,UnityEngine.Vector2,System.Single)", InvokeUserCode_RpcCreateLineWatning__Int32__Vector3__EDirection__Vector3__Vector2__Single);
		RemoteProcedureCalls.RegisterRpc(typeof(Unit_QQBoss), "System.Void Unit_QQBoss::RpcEndLineWarning(System.Int32,System.Boolean)", InvokeUserCode_RpcEndLineWarning__Int32__Boolean);
		RemoteProcedureCalls.RegisterRpc(typeof(Unit_QQBoss), "System.Void Unit_QQBoss::RpcCreateLineAttackFx(UnityEngine.Vector3,UnityEngine.Vector2,System.Single)", InvokeUserCode_RpcCreateLineAttackFx__Vector3__Vector2__Single);
		RemoteProcedureCalls.RegisterRpc(typeof(Unit_QQBoss), "System.Void Unit_QQBoss::RpcFoxProtectRequest()", InvokeUserCode_RpcFoxProtectRequest);
		RemoteProcedureCalls.RegisterRpc(typeof(Unit_QQBoss), "System.Void Unit_QQBoss::RpcFoxAttackEndTrigger(System.Single)", InvokeUserCode_RpcFoxAttackEndTrigger__Single);
		RemoteProcedureCalls.RegisterRpc(typeof(Unit_QQBoss), "System.Void Unit_QQBoss::RpcCreateFoxAttackWarning(UnityEngine.Vector3,UnityEngine.Vector2,System.Single)", InvokeUserCode_RpcCreateFoxAttackWarning__Vector3__Vector2__Single);
		RemoteProcedureCalls.RegisterRpc(typeof(Unit_QQBoss), "System.Void Unit_QQBoss::RpcCreateTentacleSummonFx(UnityEngine.Vector3)", InvokeUserCode_RpcCreateTentacleSummonFx__Vector3);
		RemoteProcedureCalls.RegisterRpc(typeof(Unit_QQBoss), "System.Void Unit_QQBoss::RpcCreatePowerCrystalSuccessWarning(UnityEngine.Vector2,UnityEngine.Vector2,System.Single)", InvokeUserCode_RpcCreatePowerCrystalSuccessWarning__Vector2__Vector2__Single);
		RemoteProcedureCalls.RegisterRpc(typeof(Unit_QQBoss), "System.Void Unit_QQBoss::RpcMeleeAttack(System.Int32)", InvokeUserCode_RpcMeleeAttack__Int32);
		RemoteProcedureCalls.RegisterRpc(typeof(Unit_QQBoss), "System.Void Unit_QQBoss::RpcStartMouseSlashAttack()", InvokeUserCode_RpcStartMouseSlashAttack);
		RemoteProcedureCalls.RegisterRpc(typeof(Unit_QQBoss), "System.Void Unit_QQBoss::RpcDestroyMouseSlashInstance()", InvokeUserCode_RpcDestroyMouseSlashInstance);
		RemoteProcedureCalls.RegisterRpc(typeof(Unit_QQBoss), "System.Void Unit_QQBoss::RpcReadyAppear()", InvokeUserCode_RpcReadyAppear);
		RemoteProcedureCalls.RegisterRpc(typeof(Unit_QQBoss), "System.Void Unit_QQBoss::RpcSkipAppear()", InvokeUserCode_RpcSkipAppear);
		RemoteProcedureCalls.RegisterRpc(typeof(Unit_QQBoss), "System.Void Unit_QQBoss::RpcCreateOpeningTile()", InvokeUserCode_RpcCreateOpeningTile);
		RemoteProcedureCalls.RegisterRpc(typeof(Unit_QQBoss), "System.Void Unit_QQBoss::RpcPlayRabbitDive()", InvokeUserCode_RpcPlayRabbitDive);
		RemoteProcedureCalls.RegisterRpc(typeof(Unit_QQBoss), "System.Void Unit_QQBoss::RpcCreateOpeningPillarFx()", InvokeUserCode_RpcCreateOpeningPillarFx);
		RemoteProcedureCalls.RegisterRpc(typeof(Unit_QQBoss), "System.Void Unit_QQBoss::RpcPlayOpeningShout()", InvokeUserCode_RpcPlayOpeningShout);
		RemoteProcedureCalls.RegisterRpc(typeof(Unit_QQBoss), "System.Void Unit_QQBoss::RpcEndOpeningShout()", InvokeUserCode_RpcEndOpeningShout);
	}

	/// <summary>
	/// Always returns true, which tells Mirror that the network members of this behaviour are in
	/// place.
	/// </summary>
	public override bool Weaved()
	{
		return true;
	}

	/// <summary>
	/// Every Network-prefixed property has the same shape. The getter returns the backing field,
	/// and the setter passes the new value, the field reference and a dirty bit to Mirror's
	/// GeneratedSyncVarSetter. Each property uses a different single-bit mask, from 2^46 here up to
	/// 2^62 for NetworksealStageStack, so each field can be marked changed on its own. A null last
	/// argument means no hook runs on change.
	/// </summary>
	public bool NetworkisAppeared
	{
		get
		{
			return isAppeared;
		}
		[param: In]
		set
		{
			GeneratedSyncVarSetter(value, ref isAppeared, 70368744177664uL, null);
		}
	}

	public EAnimation NetworkcurrentAction
	{
		get
		{
			return currentAction;
		}
		[param: In]
		set
		{
			// Unlike its neighbours, this setter passes a hook delegate, so a change to
			// currentAction also runs the currentAction hook.
			base.GeneratedSyncVarSetter(value, ref currentAction, 140737488355328uL, _Mirror_SyncVarHookDelegate_currentAction);
		}
	}

	public bool NetworkzoomOut
	{
		get
		{
			return zoomOut;
		}
		[param: In]
		set
		{
			GeneratedSyncVarSetter(value, ref zoomOut, 281474976710656uL, null);
		}
	}

	public bool NetworkwindmillBulletHellActivatedServer
	{
		get
		{
			return windmillBulletHellActivatedServer;
		}
		[param: In]
		set
		{
			// This setter passes a hook, so toggling the server-side windmill flag also runs its
			// change handler, not only the dirty-bit update.
			GeneratedSyncVarSetter(value, ref windmillBulletHellActivatedServer, 562949953421312uL, _Mirror_SyncVarHookDelegate_windmillBulletHellActivatedServer);
		}
	}

	public int NetworkblinkHideStateServer
	{
		get
		{
			return blinkHideStateServer;
		}
		[param: In]
		set
		{
			// The blink hide state is an int rather than a bool, and a change also runs its hook.
			GeneratedSyncVarSetter(value, ref blinkHideStateServer, 1125899906842624uL, _Mirror_SyncVarHookDelegate_blinkHideStateServer);
		}
	}

	public bool NetworkcreateFoxAttack
	{
		get
		{
			return createFoxAttack;
		}
		[param: In]
		set
		{
			GeneratedSyncVarSetter(value, ref createFoxAttack, 2251799813685248uL, null);
		}
	}

	public Vector2 NetworkfoxAttackSize
	{
		get
		{
			return foxAttackSize;
		}
		[param: In]
		set
		{
			GeneratedSyncVarSetter(value, ref foxAttackSize, 4503599627370496uL, null);
		}
	}

	public Vector2 NetworkfoxAttackPosition
	{
		get
		{
			return foxAttackPosition;
		}
		[param: In]
		set
		{
			GeneratedSyncVarSetter(value, ref foxAttackPosition, 9007199254740992uL, null);
		}
	}

	public Vector3 NetworkfoxAttackSafePosition
	{
		get
		{
			return foxAttackSafePosition;
		}
		[param: In]
		set
		{
			GeneratedSyncVarSetter(value, ref foxAttackSafePosition, 18014398509481984uL, null);
		}
	}

	public bool NetworkisFoxAttackSafePositionObjectSpawned
	{
		get
		{
			return isFoxAttackSafePositionObjectSpawned;
		}
		[param: In]
		set
		{
			// Writes to the spawned flag of the safe-position object run a hook. The size,
			// position and safe-position fields above it have no hook.
			GeneratedSyncVarSetter(value, ref isFoxAttackSafePositionObjectSpawned, 36028797018963968uL, _Mirror_SyncVarHookDelegate_isFoxAttackSafePositionObjectSpawned);
		}
	}

	public bool NetworkisLineGroundAreaAttackActivated
	{
		get
		{
			return isLineGroundAreaAttackActivated;
		}
		[param: In]
		set
		{
			GeneratedSyncVarSetter(value, ref isLineGroundAreaAttackActivated, 72057594037927936uL, null);
		}
	}

	public int NetworkpowerCrystalState
	{
		get
		{
			return powerCrystalState;
		}
		[param: In]
		set
		{
			// The power crystal state is an int, and a change runs a hook. The timer and the
			// success-attack size and position that follow only sync their values.
			GeneratedSyncVarSetter(value, ref powerCrystalState, 144115188075855872uL, _Mirror_SyncVarHookDelegate_powerCrystalState);
		}
	}

	public float NetworkpowerCrystalExplosionTimer
	{
		get
		{
			return powerCrystalExplosionTimer;
		}
		[param: In]
		set
		{
			GeneratedSyncVarSetter(value, ref powerCrystalExplosionTimer, 288230376151711744uL, null);
		}
	}

	public Vector2 NetworkpowerCrystalSuccessAttackSize
	{
		get
		{
			return powerCrystalSuccessAttackSize;
		}
		[param: In]
		set
		{
			GeneratedSyncVarSetter(value, ref powerCrystalSuccessAttackSize, 576460752303423488uL, null);
		}
	}

	public Vector2 NetworkpowerCrystalSuccessAttackPosition
	{
		get
		{
			return powerCrystalSuccessAttackPosition;
		}
		[param: In]
		set
		{
			GeneratedSyncVarSetter(value, ref powerCrystalSuccessAttackPosition, 1152921504606846976uL, null);
		}
	}

	public int NetworkmouseOrbStack
	{
		get
		{
			return mouseOrbStack;
		}
		[param: In]
		set
		{
			// The stack counters for the mouse orb and for the seal stage both run hooks when they
			// change.
			GeneratedSyncVarSetter(value, ref mouseOrbStack, 2305843009213693952uL, _Mirror_SyncVarHookDelegate_mouseOrbStack);
		}
	}

	public int NetworksealStageStack
	{
		get
		{
			return sealStageStack;
		}
		[param: In]
		set
		{
			GeneratedSyncVarSetter(value, ref sealStageStack, 4611686018427387904uL, _Mirror_SyncVarHookDelegate_sealStageStack);
		}
	}

	/// <summary>
	/// Clears every in-progress pattern on this client. It resets six animation triggers to false,
	/// zeroes the crystal fail state, and stops or ends the fox and crystal-lion effects and
	/// coroutines. Each reference is set to null after it is handled, so a later call skips it
	/// instead of touching the same object again.
	/// </summary>
	protected void UserCode_RpcSetDeadlyState()
	{
		this.satelliteAttackAnimationTrigger.SetValue(false);
		this.foxAttackAnimationTrigger.SetValue(false);
		this.foxAttackEndAnimationTrigger.SetValue(false);
		this.powerCrystalAnimationTrigger.SetValue(false);
		this.powerCrystalFailAnimationTrigger.SetValue(false);
		this.powerCrystalSuccessAnimationTrigger.SetValue(false);
		ClearPowerCrystalSpearProgress();
		this.powerCrystalFailState = 0;
		// This uses Unity's object truth test, so an effect that is already destroyed counts as
		// absent and is not destroyed a second time.
		if (this.foxAttackLoopFxInstance)
		{
			UnityEngine.Object.Destroy(this.foxAttackLoopFxInstance.gameObject);
			this.foxAttackLoopFxInstance = null;
		}
		if (this.foxAttackEndCoroutine != null)
		{
			base.StopCoroutine(this.foxAttackEndCoroutine);
			this.foxAttackEndCoroutine = null;
		}
		// Any exception from looking up or stopping the fade screen is swallowed. That lets the
		// safe-zone, crystal-lion and camera cleanup below still run.
		try
		{
			UI_FadeScreen element = UIManager.Instance.GetElement<UI_FadeScreen>();
			if (element)
			{
				element.StopFading();
			}
		}
		catch
		{
		}
		if (this.foxAttackSafeZoneInstance)
		{
			// The safe zone and the crystal lion are asked to finish through endRequest rather
			// than being destroyed here, and this method then stops tracking them.
			this.foxAttackSafeZoneInstance.endRequest = true;
			this.foxAttackSafeZoneInstance = null;
		}
		if (this.crystalLionCoroutine != null)
		{
			base.StopCoroutine(this.crystalLionCoroutine);
			this.crystalLionCoroutine = null;
		}
		if (this.crystalLionInstance)
		{
			this.crystalLionInstance.endRequest = true;
			this.crystalLionInstance = null;
		}
		// Clears the camera's dual-target tracking.
		GameCamera.Instance.targetTracker.ResetDualTarget();
	}

	/// <summary>
	/// Every dispatcher follows this pattern. If no client is active it logs an error and drops the
	/// call. Otherwise it casts the target to this type and runs the instance method.
	/// </summary>
	protected static void InvokeUserCode_RpcSetDeadlyState(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
	{
		if (!NetworkClient.active)
		{
			Debug.LogError("RPC RpcSetDeadlyState called on server.");
			return;
		}
		((Unit_QQBoss)obj).UserCode_RpcSetDeadlyState();
	}

	protected void UserCode_RpcWindmillBulletHell__Boolean(bool hardPatternActivated)
	{
		this.hardPatternActivatedClientside = hardPatternActivated;
	}

	protected static void InvokeUserCode_RpcWindmillBulletHell__Boolean(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
	{
		if (!NetworkClient.active)
		{
			Debug.LogError("RPC RpcWindmillBulletHell called on server.");
			return;
		}
		((Unit_QQBoss)obj).UserCode_RpcWindmillBulletHell__Boolean(reader.ReadBool());
	}

	/// <summary>
	/// Plays one sound and spawns one pooled effect per cell. For example, three cells give one
	/// sound at cellPositions[0] and three effect spawns.
	/// </summary>
	protected void UserCode_RpcCreateDiamondExplosionFx__Vector3Array(Vector3[] cellPositions)
	{
		// With an empty array there is no first cell to place the sound, so nothing is played or
		// spawned.
		if (cellPositions.Length == 0)
		{
			return;
		}
		if (!this.diamondExplosionSoundEvent.IsNull)
		{
			RuntimeManager.PlayOneShot(this.diamondExplosionSoundEvent, cellPositions[0]);
		}
		// A missing effect prefab skips only the spawning, because the sound has already played by
		// this point.
		if (!this.diamondExplosionFxPrefab)
		{
			return;
		}
		foreach (Vector3 position in cellPositions)
		{
			SpriteFx.Pool.Spawn(this.diamondExplosionFxPrefab, position, null);
		}
	}

	protected static void InvokeUserCode_RpcCreateDiamondExplosionFx__Vector3Array(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
	{
		if (!NetworkClient.active)
		{
			Debug.LogError("RPC RpcCreateDiamondExplosionFx called on server.");
			return;
		}
		((Unit_QQBoss)obj).UserCode_RpcCreateDiamondExplosionFx__Vector3Array(GeneratedNetworkCode._Read_UnityEngine_002EVector3_005B_005D(reader));
	}

	/// <summary>
	/// Draws one temple-tile warning per cell, each lasting waitTime. Nothing is drawn when there
	/// is no CombatManager or when it reports that this unit's attack warnings are not visible.
	/// </summary>
	protected void UserCode_RpcCreateDiamondExplosionWarning__Vector3Array__Single(Vector3[] cellPositions, float waitTime)
	{
		if (CombatManager.Instance && CombatManager.Instance.CheckAttackWarningVisible(this))
		{
			foreach (Vector3 vector in cellPositions)
			{
				AOEWarningFactory.CreateAoe_QTempleTile(vector, AOEWarningFactory.HostileWarningColor, waitTime);
			}
		}
	}

	protected static void InvokeUserCode_RpcCreateDiamondExplosionWarning__Vector3Array__Single(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
	{
		if (!NetworkClient.active)
		{
			Debug.LogError("RPC RpcCreateDiamondExplosionWarning called on server.");
			return;
		}
		((Unit_QQBoss)obj).UserCode_RpcCreateDiamondExplosionWarning__Vector3Array__Single(GeneratedNetworkCode._Read_UnityEngine_002EVector3_005B_005D(reader), (float)reader.ReadFloat());
	}

	protected void UserCode_RpcTurnOnBlinkDramaticDie()
	{
		this.isBlinkDramaticDie = true;
	}

	protected static void InvokeUserCode_RpcTurnOnBlinkDramaticDie(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
	{
		if (!NetworkClient.active)
		{
			Debug.LogError("RPC RpcTurnOnBlinkDramaticDie called on server.");
			return;
		}
		((Unit_QQBoss)obj).UserCode_RpcTurnOnBlinkDramaticDie();
	}

	/// <summary>
	/// Creates the laser head and its rectangle warning for one line of the line attack. It stores
	/// both under index so that RpcEndLineWarning can later find them.
	/// </summary>
	protected void UserCode_RpcCreateLineWatning__Int32__Vector3__EDirection__Vector3__Vector2__Single(int index, Vector3 headPosition, QQBossLineZone.EDirection direction, Vector3 position, Vector2 size, float angle)
	{
		QQBossLineAttackHead qqbossLineAttackHead = UnityEngine.Object.Instantiate<QQBossLineAttackHead>(this.lineGroundAreaAttackHeadPrefab, headPosition, Quaternion.identity);
		
		// The head sprite is mirrored on X when the line runs RIGHT. Every other direction keeps
		// the normal scale.
		if (direction == QQBossLineZone.EDirection.RIGHT)
		{
			qqbossLineAttackHead.transform.localScale = new Vector3(-1f, 1f, 1f);
		}
		else
		{
			qqbossLineAttackHead.transform.localScale = new Vector3(1f, 1f, 1f);
		}
		// The laser angle is offset by half a turn from the zone angle. For example, angle 90
		// gives a laser at 270.
		qqbossLineAttackHead.InitializeLaser(1f, 180f + angle);
		// The rectangle gets the same point for both position arguments and lasts 1 second.
		UI_AOEWarning_Rectangle ui_AOEWarning_Rectangle = AOEWarningFactory.CreateAoe_Rectangle(position, position, angle, AOEWarningFactory.HostileWarningColor, size, 1f);
		// Assigning through the indexer means a later call with the same index replaces the stored
		// handle.
		this.lineWarningHandles[index] = new Unit_QQBoss.LineWarningHandle
		{
			head = qqbossLineAttackHead,
			warning = ui_AOEWarning_Rectangle
		};
	}

	protected static void InvokeUserCode_RpcCreateLineWatning__Int32__Vector3__EDirection__Vector3__Vector2__Single(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
	{
		if (!NetworkClient.active)
		{
			Debug.LogError("RPC RpcCreateLineWatning called on server.");
			return;
		}
		((Unit_QQBoss)obj).UserCode_RpcCreateLineWatning__Int32__Vector3__EDirection__Vector3__Vector2__Single((int)reader.ReadVarInt(), reader.ReadVector3(), GeneratedNetworkCode._Read_QQBossLineZone_002EEDirection(reader), reader.ReadVector3(), reader.ReadVector2(), (float)reader.ReadFloat());
	}

	/// <summary>
	/// An index with no stored handle is ignored. With force, the head and the warning are told to
	/// end at once. Without force, they are only forgotten and left to finish on their own. In both
	/// cases the entry is removed, so a repeated call for the same index does nothing.
	/// </summary>
	protected void UserCode_RpcEndLineWarning__Int32__Boolean(int index, bool force)
	{
		Unit_QQBoss.LineWarningHandle lineWarningHandle;
		if (!this.lineWarningHandles.TryGetValue(index, out lineWarningHandle))
		{
			return;
		}
		if (force)
		{
			// Unity's null check also skips a head or warning whose object has already been
			// destroyed.
			if (lineWarningHandle.head)
			{
				lineWarningHandle.head.RequestEnd();
			}
			if (lineWarningHandle.warning)
			{
				lineWarningHandle.warning.forceEnd();
			}
		}
		this.lineWarningHandles.Remove(index);
	}

	protected static void InvokeUserCode_RpcEndLineWarning__Int32__Boolean(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
	{
		if (!NetworkClient.active)
		{
			Debug.LogError("RPC RpcEndLineWarning called on server.");
			return;
		}
		((Unit_QQBoss)obj).UserCode_RpcEndLineWarning__Int32__Boolean((int)reader.ReadVarInt(), reader.ReadBool());
	}

	/// <summary>
	/// Scatters 20 pooled hit effects at random points inside a rectangle centred on position and
	/// rotated by angle. For size (4,2), the half extents are (2,1). A random offset of (1.5,-0.5),
	/// rotated by 90 degrees, becomes (0.5,1.5) and is added to position.
	/// </summary>
	protected void UserCode_RpcCreateLineAttackFx__Vector3__Vector2__Single(Vector3 position, Vector2 size, float angle)
	{
		Quaternion quaternion = Quaternion.Euler(0f, 0f, angle);
		Vector2 vector = size * 0.5f;
		for (int i = 0; i < 20; i++)
		{
			Vector2 vector2 = new Vector2(UnityEngine.Random.Range(-vector.x, vector.x), UnityEngine.Random.Range(-vector.y, vector.y));
			Vector3 position2 = position + quaternion * (Vector3)vector2;
			SpriteFx.Pool.Spawn(this.lineGroundAreaAttackAttackFxPrefab, position2, null);
		}
	}

	protected static void InvokeUserCode_RpcCreateLineAttackFx__Vector3__Vector2__Single(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
	{
		if (!NetworkClient.active)
		{
			Debug.LogError("RPC RpcCreateLineAttackFx called on server.");
			return;
		}
		((Unit_QQBoss)obj).UserCode_RpcCreateLineAttackFx__Vector3__Vector2__Single(reader.ReadVector3(), reader.ReadVector2(), (float)reader.ReadFloat());
	}

	/// <summary>
	/// Only marks the current fox safe zone as protected. If no safe zone exists, the call has no
	/// effect.
	/// </summary>
	protected void UserCode_RpcFoxProtectRequest()
	{
		if (this.foxAttackSafeZoneInstance)
		{
			this.foxAttackSafeZoneInstance.protectRequest = true;
		}
	}

	protected static void InvokeUserCode_RpcFoxProtectRequest(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
	{
		if (!NetworkClient.active)
		{
			Debug.LogError("RPC RpcFoxProtectRequest called on server.");
			return;
		}
		((Unit_QQBoss)obj).UserCode_RpcFoxProtectRequest();
	}

	/// <summary>
	/// Restarts the fox-attack ending rather than stacking it. Any running ending coroutine is
	/// stopped before a new one starts with screenTime.
	/// </summary>
	protected void UserCode_RpcFoxAttackEndTrigger__Single(float screenTime)
	{
		if (this.foxAttackEndCoroutine != null)
		{
			base.StopCoroutine(this.foxAttackEndCoroutine);
		}
		this.foxAttackEndCoroutine = base.StartCoroutine(this.FoxAttackEndCoroutine(screenTime));
	}

	protected static void InvokeUserCode_RpcFoxAttackEndTrigger__Single(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
	{
		if (!NetworkClient.active)
		{
			Debug.LogError("RPC RpcFoxAttackEndTrigger called on server.");
			return;
		}
		((Unit_QQBoss)obj).UserCode_RpcFoxAttackEndTrigger__Single((float)reader.ReadFloat());
	}

	/// <summary>
	/// The fox-attack warning rectangle is always drawn at a fixed 45 degree rotation, lasts
	/// waitTime, and is shown only when attack warnings are visible for this unit.
	/// </summary>
	protected void UserCode_RpcCreateFoxAttackWarning__Vector3__Vector2__Single(Vector3 position, Vector2 size, float waitTime)
	{
		if (CombatManager.Instance && CombatManager.Instance.CheckAttackWarningVisible(this))
		{
			AOEWarningFactory.CreateAoe_Rectangle(position, position, 45f, AOEWarningFactory.HostileWarningColor, size, waitTime);
		}
	}

	protected static void InvokeUserCode_RpcCreateFoxAttackWarning__Vector3__Vector2__Single(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
	{
		if (!NetworkClient.active)
		{
			Debug.LogError("RPC RpcCreateFoxAttackWarning called on server.");
			return;
		}
		((Unit_QQBoss)obj).UserCode_RpcCreateFoxAttackWarning__Vector3__Vector2__Single(reader.ReadVector3(), reader.ReadVector2(), (float)reader.ReadFloat());
	}

	/// <summary>
	/// Plays only the tentacle summon sound at position, and only if that event is set. No visual
	/// effect is spawned here.
	/// </summary>
	protected void UserCode_RpcCreateTentacleSummonFx__Vector3(Vector3 position)
	{
		if (!this.qqBossTentacleSummonEvent.IsNull)
		{
			RuntimeManager.PlayOneShot(this.qqBossTentacleSummonEvent, position);
		}
	}

	protected static void InvokeUserCode_RpcCreateTentacleSummonFx__Vector3(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
	{
		if (!NetworkClient.active)
		{
			Debug.LogError("RPC RpcCreateTentacleSummonFx called on server.");
			return;
		}
		((Unit_QQBoss)obj).UserCode_RpcCreateTentacleSummonFx__Vector3(reader.ReadVector3());
	}

	/// <summary>
	/// The success warning is an ellipse whose axes come from size.x and size.y, centred on
	/// position and lasting waitTime. It is subject to the same visibility check as the other
	/// warnings.
	/// </summary>
	protected void UserCode_RpcCreatePowerCrystalSuccessWarning__Vector2__Vector2__Single(Vector2 position, Vector2 size, float waitTime)
	{
		if (CombatManager.Instance && CombatManager.Instance.CheckAttackWarningVisible(this))
		{
			AOEWarningFactory.CreateAoe_Procedural(new Ellipse(size.x, size.y), position, AOEWarningFactory.HostileWarningColor, 1, waitTime);
		}
	}

	protected static void InvokeUserCode_RpcCreatePowerCrystalSuccessWarning__Vector2__Vector2__Single(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
	{
		if (!NetworkClient.active)
		{
			Debug.LogError("RPC RpcCreatePowerCrystalSuccessWarning called on server.");
			return;
		}
		((Unit_QQBoss)obj).UserCode_RpcCreatePowerCrystalSuccessWarning__Vector2__Vector2__Single(reader.ReadVector2(), reader.ReadVector2(), (float)reader.ReadFloat());
	}

	/// <summary>
	/// Starts the melee animation and faces the unit by the sign of direction. For example, -3
	/// gives an X scale of -1. Because Mathf.Sign returns 1 for zero, a direction of 0 faces the
	/// same way as a positive one.
	/// </summary>
	protected void UserCode_RpcMeleeAttack__Int32(int direction)
	{
		this.meleeAttackAnimationTrigger.SetValue(true);
		base.transform.localScale = new Vector3(Mathf.Sign((float)direction), 1f, 1f);
	}

	protected static void InvokeUserCode_RpcMeleeAttack__Int32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
	{
		if (!NetworkClient.active)
		{
			Debug.LogError("RPC RpcMeleeAttack called on server.");
			return;
		}
		((Unit_QQBoss)obj).UserCode_RpcMeleeAttack__Int32((int)reader.ReadVarInt());
	}

	/// <summary>
	/// Starts a new client-side mouse slash sequence. If the prefab is not set, the call returns
	/// before anything else, so a sequence that is already running is left untouched.
	/// </summary>
	protected void UserCode_RpcStartMouseSlashAttack()
	{
		if (!this.mouseSlashPrefab)
		{
			return;
		}
		// A running slash coroutine is stopped first, so only one sequence runs at a time.
		if (this.mouseSlashAttackClientCoroutine != null)
		{
			base.StopCoroutine(this.mouseSlashAttackClientCoroutine);
			this.mouseSlashAttackClientCoroutine = null;
		}
		// An existing slash that has not yet been told to attack is released by setting
		// attackRequest, and the reference is dropped so the new coroutine starts without one.
		if (this.mouseSlashInstance && !this.mouseSlashInstance.attackRequest)
		{
			this.mouseSlashInstance.attackRequest = true;
			this.mouseSlashInstance = null;
		}
		this.mouseSlashAttackClientCoroutine = base.StartCoroutine(this.MouseSlashAttackClientCoroutine());
	}

	protected static void InvokeUserCode_RpcStartMouseSlashAttack(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
	{
		if (!NetworkClient.active)
		{
			Debug.LogError("RPC RpcStartMouseSlashAttack called on server.");
			return;
		}
		((Unit_QQBoss)obj).UserCode_RpcStartMouseSlashAttack();
	}

	/// <summary>
	/// Performs the same teardown as the start call, with no new coroutine, and also clears the
	/// camera's dual target. Unlike the start call, it does not depend on the prefab being set.
	/// </summary>
	protected void UserCode_RpcDestroyMouseSlashInstance()
	{
		if (this.mouseSlashAttackClientCoroutine != null)
		{
			base.StopCoroutine(this.mouseSlashAttackClientCoroutine);
			this.mouseSlashAttackClientCoroutine = null;
		}
		if (this.mouseSlashInstance && !this.mouseSlashInstance.attackRequest)
		{
			this.mouseSlashInstance.attackRequest = true;
			this.mouseSlashInstance = null;
		}
		GameCamera.Instance.targetTracker.ResetDualTarget();
	}

	protected static void InvokeUserCode_RpcDestroyMouseSlashInstance(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
	{
		if (!NetworkClient.active)
		{
			Debug.LogError("RPC RpcDestroyMouseSlashInstance called on server.");
			return;
		}
		((Unit_QQBoss)obj).UserCode_RpcDestroyMouseSlashInstance();
	}

	/// <summary>
	/// This and the opening dispatchers below call the public Rpc methods themselves, such as
	/// RpcReadyAppear, rather than a UserCode_ body. None of them takes arguments, so nothing is
	/// read from the reader.
	/// </summary>
	protected static void InvokeUserCode_RpcReadyAppear(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
	{
		if (!NetworkClient.active)
		{
			Debug.LogError("RPC RpcReadyAppear called on server.");
			return;
		}
		((Unit_QQBoss)obj).RpcReadyAppear();
	}

	protected static void InvokeUserCode_RpcSkipAppear(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
	{
		if (!NetworkClient.active)
		{
			Debug.LogError("RPC RpcSkipAppear called on server.");
			return;
		}
		((Unit_QQBoss)obj).RpcSkipAppear();
	}

	protected static void InvokeUserCode_RpcCreateOpeningTile(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
	{
		if (!NetworkClient.active)
		{
			Debug.LogError("RPC RpcCreateOpeningTile called on server.");
			return;
		}
		((Unit_QQBoss)obj).RpcCreateOpeningTile();
	}

	protected static void InvokeUserCode_RpcPlayRabbitDive(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
	{
		if (!NetworkClient.active)
		{
			Debug.LogError("RPC RpcPlayRabbitDive called on server.");
			return;
		}
		((Unit_QQBoss)obj).RpcPlayRabbitDive();
	}

	protected static void InvokeUserCode_RpcCreateOpeningPillarFx(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
	{
		if (!NetworkClient.active)
		{
			Debug.LogError("RPC RpcCreateOpeningPillarFx called on server.");
			return;
		}
		((Unit_QQBoss)obj).RpcCreateOpeningPillarFx();
	}

	protected static void InvokeUserCode_RpcPlayOpeningShout(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
	{
		if (!NetworkClient.active)
		{
			Debug.LogError("RPC RpcPlayOpeningShout called on server.");
			return;
		}
		((Unit_QQBoss)obj).RpcPlayOpeningShout();
	}

	protected static void InvokeUserCode_RpcEndOpeningShout(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
	{
		if (!NetworkClient.active)
		{
			Debug.LogError("RPC RpcEndOpeningShout called on server.");
			return;
		}
		((Unit_QQBoss)obj).RpcEndOpeningShout();
	}
}
