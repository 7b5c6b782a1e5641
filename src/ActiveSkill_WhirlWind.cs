/*
 * Declares an ActiveSkill subclass with no members of its own, so it behaves exactly as
 * ActiveSkill.
 */
using Mirror;
using UnityEngine;

public class ActiveSkill_WhirlWind : ActiveSkill
{
}
