/*
 * A locked door in front of a gate. Interacting asks the server to open the gate. That works when
 * switchKey is empty or the named switch is on; otherwise only the interacting player's client
 * gets a locked message. Interaction is offered only while the gate is closed and the local
 * observer is not in battle.
 */
using Mirror;
using UnityEngine;

public class JailDoor : NetworkBehaviour
{
	public GoatGate gate;
	public string switchKey = "";

	public LocalizedString closedMessage = new LocalizedString("SystemMessage_Locked");

	bool requestedOpen;
	Timer reopenWaitTimer = new Timer(0.5f);
	public Interactable interactable;


	void Awake()
	{
		interactable.OnInteraction += Open;
		interactable.CheckInteractable += CanInteract;
	}

	private void OnDestroy()
	{
		interactable.OnInteraction -= Open;
		interactable.CheckInteractable -= CanInteract;
	}

	bool CanInteract()
	{
		bool battleCheck = true;
		if (GameCamera.Instance && GameCamera.Instance.Observer)
			battleCheck = GameCamera.Instance.Observer.isInBattle <= 0;
        return gate && gate.isOpened == false && battleCheck;
	}

	void Update()
	{
		// requestedOpen blocks repeat requests from this client. It clears once the timer reports
		// elapsed, so a refused attempt can be tried again.
		if(requestedOpen && reopenWaitTimer.Update(Time.deltaTime))
		{
			requestedOpen = false;
		}
	}

	void Open(GameObject actor)
	{
		// 여러 명이 호출 됐을 때 동기화 부족 되는 경우 막기
		// (밑에 보면 스위치 체크, 지연 필요, Interactable은 없지만 여차해서 잠금 끄고 여는 방식 대비)
		if(requestedOpen)
			return;

		requestedOpen = true;

		var player = actor.GetComponent<PlayerAvatar>();
		CmdOpen(player);
	}

	[Command(requiresAuthority = false)]
	void CmdOpen(PlayerAvatar player)
	{
        if (gate)
		{
			// An empty key means the door needs no switch at all.
			if(string.IsNullOrEmpty(switchKey) || SwitchManager.GetSwitch(switchKey))
			{
                gate.Open();
			}
			else
			{
				if(player && player.connectionToClient!=null)
					TargetClosedMessage(player.connectionToClient);

			}
        }
    }

	[TargetRpc]
	void TargetClosedMessage(NetworkConnectionToClient conn)
	{
		UIManager.Instance.GetElement<UI_SystemMessage>().Open(closedMessage.ToString());
	}
}
