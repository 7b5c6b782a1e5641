/*
 * Declares a UnitAvatar subclass that adds no members of its own.
 */
using Mirror;

public class Unit_Duelist : UnitAvatar
{
}
