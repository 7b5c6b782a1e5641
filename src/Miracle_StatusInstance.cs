/*
 * Applies a configurable list of status strings to the owner. SetOwnerInner creates and applies
 * one StatusInstance per StatInfo entry, and DestroyInner removes and untargets each one.
 * GetEffectString can build its text from the same status strings.
 */
using System.Text;
using UnityEngine;

public class Miracle_StatusInstance : Miracle
{
	[System.Serializable]
	public struct StatInfo
	{
		/// <summary>
		/// Used only to pick the color of this entry's line in the effect text.
		/// </summary>
		public EEffectType type;
		public string status;
	}

	public StatInfo[] statInfo = new StatInfo[0];

	/// <summary>
	/// When false, the effect text comes entirely from the base Miracle.
	/// </summary>
	public bool autoGenerateEffectString = true;

	private StatusInstance[] statInstances;

	protected override void SetOwnerInner(UnitAvatar owner)
    {
        base.SetOwnerInner(owner);

        // Index-aligned with statInfo: entry i holds the status built from statInfo[i].
        this.statInstances = new StatusInstance[statInfo.Length];
				
		for (int i = 0; i < statInfo.Length; i++)
        {
            this.statInstances[i] = StatusDatabase.CreateStatusEntity(statInfo[i].status);
            this.statInstances[i].SetTarget(owner);
            this.statInstances[i].ApplyStatus(true);
		}
    }

    protected override void DestroyInner()
    {
		base.DestroyInner();
		
        for (int i = 0; i < statInstances.Length; i++)
        {
            if (this.statInstances[i] != null)
            {
                this.statInstances[i].RemoveStatus();
                this.statInstances[i].ClearTarget();
            }
        }

		this.statInstances = null;
	}

	public override string GetEffectString()
    {
		if (autoGenerateEffectString)
		{
			StringBuilder stringBuilder = new StringBuilder();

			for (int k = 0; k < statInfo.Length; k++)
			{
				string startTag = "";
				string endTag = "";
				if (statInfo[k].type == EEffectType.Positive)
				{
					startTag = "<color=green>";
					endTag = "</color>";
				}
				else if (statInfo[k].type == EEffectType.Negative)
				{
					startTag = "<color=red>";
					endTag = "</color>";
				}
				else if (statInfo[k].type == EEffectType.Neutral)
				{
					startTag = "<color=yellow>";
					endTag = "</color>";
				}

				// Created only to describe the status; it is never targeted or applied.
				var status = StatusDatabase.CreateStatusEntity(statInfo[k].status);

				// Each line reads "- " followed by the colored, indented status description.
				stringBuilder.AppendLine($"- {startTag}<indent=10>" + KeywordDatabase.Convert(status.ToString(false, false, true, false), false, true, true) + $"</indent>{endTag}");

				var originall = base.GetEffectString();
				if (!string.IsNullOrEmpty(originall))
				{
					stringBuilder.AppendLine($"{originall}");
				}
			}
			
			return stringBuilder.ToString().Trim();
		}

		return base.GetEffectString();
    }
}
