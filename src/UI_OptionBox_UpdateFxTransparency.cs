/*
 * Reapplies the transparency render mode to every live follower of every player spawner, passing
 * in each follower's NetworkLeader.
 */
using UnityEngine;

public class UI_OptionBox_UpdateFxTransparency : MonoBehaviour
{
	public void UpdateFxTransparency()
	{
		foreach (PlayerSpawner spawner in PlayerSpawner.MultiplayerList)
		{
			if (!spawner)
			{
				continue;
			}
			foreach (UnitAvatar follower in spawner.PlayerAvatar.followers)
			{
				if ((bool)follower)
				{
					follower.SetTransparencyRenderMode(follower.NetworkLeader);
				}
			}
		}
	}
}
