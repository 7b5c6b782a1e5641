/*
 * Declares a charm type that adds no members to Charm_Basic.
 */
using UnityEngine;

public class Charm_MagicDash : Charm_Basic
{
}
