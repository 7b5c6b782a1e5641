/*
 * A gate pass that asks the local owner yes or no and, on yes, requests a move to this object's
 * position plus the position offset. The gizmos draw that offset as an arrow, faint normally and
 * solid when selected.
 */
using Mirror;
using UnityEngine;

public class GoatGatePass : NetworkBehaviour
{
	public Vector3 position;


	public LocalizedString passMessage = new LocalizedString("GatePassMessage");


	private void OnDrawGizmos()
	{
		Gizmos.color = new Color(0f, 1f, 0f, 0.2f);
		GizmosExtensions.DrawArrowRay(transform.position, position);
	}
	private void OnDrawGizmosSelected()
	{
		Gizmos.color = Color.green;
		GizmosExtensions.DrawArrowRay(transform.position, position);
	}

	public void Move(GameObject actor)
	{
		var avatar = actor.GetComponent<PlayerAvatar>();
		// Other actors and avatars this client does not own get no prompt.
		if(avatar && avatar.isOwned)
		{
			UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenYesNo(passMessage.ToString(), 
				()=> avatar.ReqSetPosition(transform.position + position, true));
		}
	}
}
