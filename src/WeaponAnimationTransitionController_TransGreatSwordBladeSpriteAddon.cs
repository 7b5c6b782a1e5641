/*
 * Gives a great sword's blade sprite animator a loop of three states. It goes from idle to
 * transformed while the sword is transformed, then passes through a transition state back to idle.
 */
using System.Collections.Generic;
using UnityEngine;

public class WeaponAnimationTransitionController_TransGreatSwordBladeSpriteAddon : MonoBehaviour
{
	public Animator2D_Basic animator2D;
	public WeaponSimple_GreatSword greatSword;

	protected virtual void Start()
	{
		// greatSword must be assigned before Start, since the criteria read it each time they are
		// checked.
		animator2D.SetTransition(GetTransition(animator2D));
	}

	protected List<FSMTransitionMetadata> GetTransition(Animator2D_Basic animator)
	{
		return new List<FSMTransitionMetadata>
		{
			new FSMTransitionMetadata("IDLE", "TRANSFORMED", new FSMTransitionCriteria(() => greatSword.isTransformed), false),
			new FSMTransitionMetadata("TRANSFORMED", "TRANSFORM_TO_IDLE", new FSMTransitionCriteria(() => !greatSword.isTransformed), false),
			new FSMTransitionMetadata("TRANSFORM_TO_IDLE", "IDLE", new FSMTransitionCriteria(() => true), true),
		};
	}
}
