/*
 * Declares a networked behaviour with no members of its own.
 */
using Mirror;

public class NPCRole : NetworkBehaviour
{
}
