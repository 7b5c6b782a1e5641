/*
 * Drives a networked gate whose open state is a server-set sync flag that an animator state
 * machine follows. The server sets the flag through Open, Close or SetPowerByLever, seeding it
 * from isOpenedDefault on start or when Import loads level data. The animator then plays OPEN or
 * CLOSE, whose animation events call OpenAnimation or CloseAnimation. Those turn the blocking
 * collider off or on, refresh pathfinding, and hide every pass on opening; on closing, the server
 * brings back the passes listed in enabledPassIndices. Import and Export carry the default state
 * and the pass list as XML.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using Mirror;
using UnityEngine;

public class GoatGate : NetworkBehaviour, IPower, IXml
{

	/// <summary>
	/// Indices into passes that come back when the gate closes. Entries outside passes' range are
	/// ignored, such as the -1 Import writes for a missing entry.
	/// </summary>
	public int[] enabledPassIndices = new int[1];
	public GoatGatePass[] passes = new GoatGatePass[0];

	public BoxCollider2D gateCollider;
	public Animator2D_SpriteRenderer animator;

	UpdateAstarProp astarProp;

	[SyncVar]
	public bool isOpened;

	// Set in Unity Editor
	public bool isOpenedDefault;


	void Awake()
	{
		astarProp = GetComponent<UpdateAstarProp>();
	}

	void Start()
	{
		// IDLE to OPEN and OPENED to CLOSE wait on isOpened. The two always-true transitions move
		// on from OPEN and CLOSE with no condition.
		List<FSMTransitionMetadata> transitions = new List<FSMTransitionMetadata>
		{
			new FSMTransitionMetadata("IDLE", "OPEN", new FSMTransitionCriteria(()=>isOpened)),
			new FSMTransitionMetadata("OPEN", "OPENED", new FSMTransitionCriteria(()=>true), true),
			new FSMTransitionMetadata("OPENED", "CLOSE", new FSMTransitionCriteria(()=>!isOpened)),
			new FSMTransitionMetadata("CLOSE", "IDLE", new FSMTransitionCriteria(()=>true), true),
		};

		animator.SetTransition(transitions);
	}

	public override void OnStartServer()
	{
		base.OnStartServer();
		if (isOpenedDefault)
			Open();
		else
			Close();
	}

	public virtual void Import(XElement element)
	{
		XElement state_element = element.Element("gate");
		if (state_element == null) return;

		XElement open_element = state_element.Element("state");
		if (open_element != null)
		{
			isOpenedDefault = bool.Parse(open_element.Value);
			// Import may also run in the editor or on a client, so only a playing server touches
			// the synced flag.
			if (Application.isPlaying && isServer)
			{
				if (isOpenedDefault)
					Open();
				else
					Close();
			}
		}

		XElement pass_count_element = state_element.Element("passIndices");
		if (pass_count_element != null)
		{
			// Example: passIndices 2 with pass0 of 1 and no pass1 gives [1, -1]. A count that is
			// not a number keeps the old array, while a missing passIndices element empties it.
			if (int.TryParse(pass_count_element.Value, out var count))
			{
				enabledPassIndices = new int[count];
				for (int i = 0; i < enabledPassIndices.Length; i++)
				{
					enabledPassIndices[i] = -1;
					XElement pass_index_element = state_element.Element("pass" + i.ToString());
					if (pass_index_element != null && int.TryParse(pass_index_element.Value, out var pass_index))
					{
						enabledPassIndices[i] = pass_index;
					}
				}
			}
		}
		else
		{
			enabledPassIndices = new int[0];
		}
	}

	public virtual XElement Export()
	{
		var state_element = new XElement("gate");

		// Export Gate State
		{
			XElement open_element = new XElement("state", isOpenedDefault);
			state_element.Add(open_element);

			XElement pass_count_element = new XElement("passIndices", enabledPassIndices.Length);
			state_element.Add(pass_count_element);

			for(int i=0; i< enabledPassIndices.Length; i++)
			{
				XElement pass_index_element = new XElement("pass" + i.ToString(), enabledPassIndices[i]);
				state_element.Add(pass_index_element);
			}
		}

		return state_element;
	}

	[Server]
	public void SetPowerByLever(bool value)
	{
		if(value)
			Open();
		else
			Close();
	}

    [Server]
	public void Open()
	{
		if(!isOpened)
			isOpened = true;
	}
	[Server]
	public void Close()
	{
		if(isOpened)
			isOpened = false;
	}

	// called in animation event
	public void OpenAnimation()
	{
		if(gateCollider)
			gateCollider.enabled = false;
		if(astarProp)
			astarProp.UpdateAstarPath();

		foreach(var pass in passes)
		{
			pass.gameObject.SetActive(false);
		}
	}

    public void CloseAnimation()
	{
		if(gateCollider)
			gateCollider.enabled = true;
        if (astarProp)
            astarProp.UpdateAstarPath();

		// Only the server issues the RPC, one call per index that is in range.
		if(isServer)
		{
			for(int i=0; i<enabledPassIndices.Length; i++)
			{
				int passIndex = enabledPassIndices[i];
				if(passIndex >= 0 && passIndex < passes.Length)
				{
					RpcPassesActive(passIndex);
				}
			}
		}
    }

    [ClientRpc]
	public void RpcPassesActive(int idx)
    {
        if (idx >= 0 && idx < passes.Length)
        {
            passes[idx].gameObject.SetActive(true);
        }

    }
}
