using System.Collections.Generic;
using UnityEngine;

public class Interactable_Victory : Interactable
{
	public LocalizedString goToEachSessionDescription = new LocalizedString("Interaction_EscapeMulti");

	public LocalizedString goToEachSessionReturnDescription = new LocalizedString("Interaction_Return");

	/// <summary>
	/// Quest progress picks the prompt: any current node past sub-chapter 0 wins over everything.
	/// </summary>
	public override LocalizedString InteractionDescription
	{
		get
		{
			int num = 0;
			bool flag = PlayerSpawner.MultiplayerList.Count == 1;
			PlayerAvatar playerAvatar = GameCamera.Instance.Observer;
			bool flag2 = false;
			if ((bool)playerAvatar)
			{
				List<MainQuestNodeEntity> currentMainQuestNode = playerAvatar.localDataStorage.GetCurrentMainQuestNode();
				if (currentMainQuestNode.Count > 0)
				{
					foreach (MainQuestNodeEntity item in currentMainQuestNode)
					{
						// The loop breaks at the first escape node, so later nodes' sub-chapter
						// numbers are not counted.
						num = Mathf.Max(num, item.subChapterNum);
						if (item.goToEachOtherSessionOnClear && item.leaveLobbyOnClear)
						{
							flag2 = true;
							break;
						}
					}
				}
			}
			if (num > 0)
			{
				return goToEachSessionReturnDescription;
			}
			// The escape-together prompt needs more or fewer than exactly one player in the list.
			if (!flag && flag2)
			{
				return goToEachSessionDescription;
			}
			return base.InteractionDescription;
		}
	}
}
