/*
 * Declares an AreaProp subclass that adds no members of its own.
 */
using Mirror;
using UnityEngine;

public class AnomalyChecker : AreaProp
{
}
