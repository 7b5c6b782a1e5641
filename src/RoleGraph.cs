using System.Collections.Generic;
using UnityEngine;
using XNode;

/// <summary>
/// An NPC's conversation and roles. The NPC binds a copy of the graph to itself; talking to it
/// runs the conversation from the root node with the player listening, and each StartRoleNode is a
/// role the NPC plays on its own.
/// </summary>
[CreateAssetMenu(fileName = "New Role Graph", menuName = "Conversation/Role Graph")]
public class RoleGraph : NodeGraph
{
    /// <summary>
    /// The NPC that says the lines.
    /// </summary>
    public UnitAI_NewBasic Speaker { get; private set; }
    /// <summary>
    /// The player talking to the NPC; null outside a conversation.
    /// </summary>
    public UnitAvatar Listener { get; private set; }
    /// <summary>
    /// The panel showing the conversation; null outside a conversation.
    /// </summary>
    public UI_ConversationPanel Panel { get; private set; }

    public void Bind(UnitAI_NewBasic speaker)
    {
        Speaker = speaker;
    }

    public List<StartRoleNode> GetRoles()
    {
        var roles = new List<StartRoleNode>();
        foreach (Node node in nodes)
        {
            if (node is StartRoleNode role)
            {
                roles.Add(role);
            }
        }
        return roles;
    }

    /// <summary>
    /// Where the conversation starts: the first node in the list that is not a role start and that
    /// no other node leads into.
    /// </summary>
    public ConversationNode GetRootNode()
    {
        foreach (Node node in nodes)
        {
            if (node is ConversationNode conversation && !(node is StartRoleNode))
            {
                NodePort from = node.GetInputPort("from");
                if (from == null || !from.IsConnected)
                {
                    return conversation;
                }
            }
        }
        return null;
    }

    public void StartTalking(UI_ConversationPanel panel, UnitAvatar listener)
    {
        Panel = panel;
        Listener = listener;
    }

    public void StopTalking()
    {
        if (Speaker && Speaker.Avatar)
        {
            Speaker.Avatar.DestroyCurrentSpeechBubble();
        }
        Panel = null;
        Listener = null;
    }
}
