/*
 * A freeze effect that follows an actor each LateUpdate, placed at the actor's position plus its
 * CenterYPos. Destroy starts a shake that jumps to a new 0.125-unit random offset each 0.016 s
 * tick, plays the freeze sound, and removes the object after 0.15 s. When it is destroyed, the
 * fragments are unparented and turned on.
 */
using FMODUnity;
using UnityEngine;

public class FreezeFx : MonoBehaviour
{
	public StudioEventEmitter freezeSound;

	public Unit_LibraryLivingStatue_Fragment[] fragments = new Unit_LibraryLivingStatue_Fragment[0];

	private bool isDestroyed;

	private Timer timer = new Timer(0.016f);

	private Vector2 defaultOffset = Vector2.zero;

	private Vector2 shakeOffset = Vector2.zero;

	private TopdownActorRenderingMetadata actor;

	private void LateUpdate()
	{
		Vector2 basePosition = new Vector2(-1000f, 0f);
		if ((bool)actor)
		{
			basePosition = actor.transform.position;
			defaultOffset = new Vector2(0f, actor.CenterYPos);
		}
		if (isDestroyed && timer.Update(Time.deltaTime))
		{
			// Normalizing puts the jitter exactly 0.125 from the rest position, never closer.
			shakeOffset = Random.insideUnitCircle.normalized * 0.125f;
		}
		base.transform.localPosition = basePosition + defaultOffset + shakeOffset;
	}

	private void OnDestroy()
	{
		if (fragments.Length != 0)
		{
			foreach (Unit_LibraryLivingStatue_Fragment fragment in fragments)
			{
				// Unparenting first keeps the fragments from being destroyed along with this
				// object.
				fragment.transform.SetParent(null);
				fragment.gameObject.SetActive(true);
			}
		}
	}

	public void SetDefaultOffset(TopdownActorRenderingMetadata actor)
	{
		this.actor = actor;
	}

	public void Destroy()
	{
		// The guard keeps repeat calls from playing the sound or scheduling destruction again.
		if (!isDestroyed)
		{
			isDestroyed = true;
			Object.Destroy(base.gameObject, 0.15f);
			if ((bool)freezeSound)
			{
				freezeSound.Play();
			}
		}
	}
}
