/*
 * Picks the victory interaction text from the local player's current main quest nodes and whether
 * more than one player is in the session.
 */
using System.Collections.Generic;
using UnityEngine;

public class Interactable_Victory : Interactable
{
	public LocalizedString goToEachSessionDescription = new LocalizedString("Interaction_EscapeMulti");

	public LocalizedString goToEachSessionReturnDescription = new LocalizedString("Interaction_Return");

	public override LocalizedString InteractionDescription
	{
		get
		{
			int maxSubChapter = 0;
			bool isSinglePlayer = PlayerSpawner.MultiplayerList.Count == 1;
			PlayerAvatar playerAvatar = GameCamera.Instance.Observer;
			bool hasEscapeNode = false;
			if ((bool)playerAvatar)
			{
				List<MainQuestNodeEntity> currentMainQuestNode = playerAvatar.localDataStorage.GetCurrentMainQuestNode();
				if (currentMainQuestNode.Count > 0)
				{
					// The scan stops at the first node that both goes to each other's session and
					// leaves the lobby, so later nodes never raise maxSubChapter.
					foreach (MainQuestNodeEntity item in currentMainQuestNode)
					{
						maxSubChapter = Mathf.Max(maxSubChapter, item.subChapterNum);
						if (item.goToEachOtherSessionOnClear && item.leaveLobbyOnClear)
						{
							hasEscapeNode = true;
							break;
						}
					}
				}
			}
			// A scanned node with subChapterNum above zero wins: nodes with 0 then 2 give the
			// return text, even in multiplayer.
			if (maxSubChapter > 0)
			{
				return goToEachSessionReturnDescription;
			}
			if (!isSinglePlayer && hasEscapeNode)
			{
				return goToEachSessionDescription;
			}
			return base.InteractionDescription;
		}
	}
}
