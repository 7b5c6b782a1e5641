/*
 * Area prop type with no members of its own; it inherits AreaProp's behavior.
 */
using UnityEngine;

public class SkillSelector : AreaProp
{
}
