/*
 * Lets a player, on the server only, confirm a prompt that sets the Chapter1Clear destiny switch.
 * It then applies a 10000 fall-damage hit to every connected player's avatar.
 */
using Newtonsoft.Json;
using UnityEngine;
using static TextHelper;

public class KillPlayer : MonoBehaviour
{
	public LocalizedString messageString = new LocalizedString();

	bool canUse;
	bool use;

	Interactable interactable;
    private void Awake()
    {
		interactable = GetComponent<Interactable>();
		interactable.OnInteraction += GameClear;
		interactable.CheckInteractable += Interactable_CheckInteractable;
	}

   

    private void Start()
    {
        // Only the server's observer can enable the interaction.
        if (GameCamera.Instance.Observer.isServer)
		{
			canUse = true;


		}
	}

	private bool Interactable_CheckInteractable()
	{
		// Usable once, and only where Start enabled it.
		return canUse && !use;
	}

	private void OnDestroy()
    {
		interactable.OnInteraction -= GameClear;
	}

	void GameClear(GameObject actor)
    {
        UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenYesNo(messageString.ToString(), () =>
        {
            use = true;
            SwitchManager.SetDestinySwitch("Chapter1Clear", true, false);
            foreach (var z in Mirror.NetworkServer.connections.Values)
            {
                // Connections without a spawned identity are skipped.
                if (z.identity)
                {
					z.identity.GetComponent<PlayerAvatar>().ApplyDamage(DamageInstance.GetDamage(null,null,Vector3.zero,uint.MaxValue,10000f,EDamageType.Fall, EDamageFromType.None, Vector2.zero, 100,0.5f));
                }
            }
        });
    }
}
