using UnityEngine;

/// <summary>
/// Marks the side that listens in a conversation (the player's spawner keeps one).
/// </summary>
public class ConversationListenBehaviour : MonoBehaviour
{
}
