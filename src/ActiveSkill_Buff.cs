/*
 * Applies buffPrefab once at cast start, then despawns immediately. If the caster's PARTYBUFF stat
 * is positive, every listed player within 10 units of the caster gets the buff instead of only the
 * caster.
 */
using UnityEngine;
using Mirror;

public class ActiveSkill_Buff : ActiveSkill
{
	public CharacterBuff buffPrefab;

	protected override void OnStartMagic()
    {
        base.OnStartMagic();

		if (NetworkCaster.GetCustomStatUnsafe("PARTYBUFF") > 0)
        {
            foreach (PlayerSpawner p in PlayerSpawner.MultiplayerList)
            {
                if (p == null)
                    continue;

                if ((p.transform.position - NetworkCaster.transform.position).magnitude < 10)
                {
                    p.PlayerAvatar.ApplyBuff(buffPrefab, 1, NetworkCaster);
                }
            }
        }
        else
        {
			NetworkCaster.ApplyBuff(buffPrefab);
		}
		Despawn();
    }

    public override Loc.KeywordValue[] BuildKeywords(int level)
    {
        // With format #.#, a duration of 2.5 prints as 2.5 and 0 prints as an empty string.
        return new Loc.KeywordValue[] {
            new Loc.KeywordValue("DURATION", buffPrefab.defaultDuration.ToString("#.#")),
        };
    }
}
