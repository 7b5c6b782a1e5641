/*
 * Shows the event letterbox and freezes every player avatar whenever the synced letterboxOpen
 * becomes true, and undoes both when it turns false or the client stops. BlockPlayerMove toggles
 * CanMove on each avatar in PlayerSpawner.MultiplayerList, guarded by a flag so the calls stay
 * balanced.
 */
using Mirror;
using UnityEngine;

// FirstEvent를 추가로 구현함. FirstEvent는 동작을 수정해도 기존의 SyncVar의 규칙을 지켜서 새 맵에서 변경했던 SyncVar가 Array Index가 다른 문제가 발생하지 않게 유지.
public class Library_TalkEvent : NetworkBehaviour
{
	[Header("Letterbox")]
	[SyncVar(hook = nameof(HookLetterboxOpenValue))] public bool letterboxOpen = false;
	
	public override void OnStartServer()
	{
		base.OnStartServer();
	}

	public override void OnStopClient()
	{
		base.OnStopClient();

		// Called even if the component never blocked movement; the guard then makes it a no-op.
		BlockPlayerMove(false);
		UIManager.Instance.GetElement<UI_EventLetterBox>().Close();
		UIManager.Instance.SetAllowPausePanelOpening(true);
	}

	private void HookLetterboxOpenValue(bool oldValue, bool newValue)
	{
		if (newValue)
		{
			BlockPlayerMove(true);
			UIManager.Instance.GetElement<UI_EventLetterBox>().Open();
			UIManager.Instance.SetAllowPausePanelOpening(false);
		}
		else
		{
			BlockPlayerMove(false);
			UIManager.Instance.GetElement<UI_EventLetterBox>().Close();
			UIManager.Instance.SetAllowPausePanelOpening(true);
		}
	}

	private bool playerMoveBlocked = false;
	private void BlockPlayerMove(bool block)
	{
		if (block)
		{
			// Only the first block writes CanMove; later calls return until an unblock resets the
			// flag.
			if (!playerMoveBlocked)
			{
				foreach (var player in PlayerSpawner.MultiplayerList)
				{
					player.PlayerAvatar.CanMove = false;
				}
			
				playerMoveBlocked = true;
			}	
		}
		else
		{
			if (playerMoveBlocked)
			{
				foreach (var player in PlayerSpawner.MultiplayerList)
				{
					player.PlayerAvatar.CanMove = true;
				}
				
				playerMoveBlocked = false;
			}
		}
	}
}
