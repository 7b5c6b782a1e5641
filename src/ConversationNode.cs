using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using XNode;

/// <summary>
/// One step of an NPC's conversation or role. A Saying node has the bound NPC say a line; a Choice
/// node lets the listening player pick one of up to four answers, each leading its own way; a
/// Function node runs a script and may offer a destiny quest. The conversation panel (or the NPC's
/// role) runs DoSomething to its end, then follows MoveNext.
/// </summary>
[Node.CreateNodeMenu("대화/대화 노드", 1000)]
public class ConversationNode : Node
{
    public const int MaxChoices = 4;

    [Input(ShowBackingValue.Never, ConnectionType.Multiple)]
    public ConversationNode from;
    [Output(ShowBackingValue.Never, ConnectionType.Override)]
    public ConversationNode to;

    public EConversationNodeType type = EConversationNodeType.Saying;

    [Header("Saying")]
    public LocalizedString say = new LocalizedString("");
    public bool showName = true;
    /// <summary>
    /// Seconds the line stays; 0 waits for the skip input (in a conversation) or 2.5 s (in a role).
    /// </summary>
    public float sayTime = 0f;

    [Header("Choice")]
    public LocalizedString[] choiceNames = new LocalizedString[0];
    [Output(ShowBackingValue.Never, ConnectionType.Override)]
    public ConversationNode choice0;
    [Output(ShowBackingValue.Never, ConnectionType.Override)]
    public ConversationNode choice1;
    [Output(ShowBackingValue.Never, ConnectionType.Override)]
    public ConversationNode choice2;
    [Output(ShowBackingValue.Never, ConnectionType.Override)]
    public ConversationNode choice3;

    [Header("Function")]
    [MiniscriptString]
    public string script = "";
    /// <summary>
    /// Offered to the listening player through the quest panel.
    /// </summary>
    public DestinyQuestEntity questToOffer;

    UI_SpeechBubble currentBubble;
    int selectedChoice = -1;

    protected RoleGraph Role => graph as RoleGraph;

    /// <summary>
    /// What the camera looks at while the node runs: the listener while choosing, else the NPC.
    /// </summary>
    public virtual Transform GetFocusTarget()
    {
        var role = Role;
        if (type == EConversationNodeType.Choice && role && role.Listener)
        {
            return role.Listener.transform;
        }
        if (role && role.Speaker)
        {
            return role.Speaker.transform;
        }
        return null;
    }

    public virtual IEnumerator DoSomething()
    {
        switch (type)
        {
            case EConversationNodeType.Saying:
                return Say();
            case EConversationNodeType.Choice:
                return Choose();
            default:
                return Function();
        }
    }

    /// <summary>
    /// The next node: the picked answer's for a Choice node, else the one "to" leads to.
    /// </summary>
    public virtual ConversationNode MoveNext()
    {
        string portName = "to";
        if (type == EConversationNodeType.Choice)
        {
            if (selectedChoice < 0)
            {
                return null;
            }
            portName = "choice" + selectedChoice;
        }
        var port = GetOutputPort(portName);
        return port != null && port.Connection != null ? port.Connection.node as ConversationNode : null;
    }

    /// <summary>
    /// Finishes the typing of the line, or takes the finished line away.
    /// </summary>
    public virtual void RequestSkip()
    {
        if (currentBubble)
        {
            if (!currentBubble.IsEOS)
            {
                currentBubble.Skip();
            }
            else
            {
                currentBubble.Despawn();
                currentBubble = null;
            }
        }
    }

    public override object GetValue(NodePort port)
    {
        return this;
    }

    IEnumerator Say()
    {
        var role = Role;
        var speaker = role ? role.Speaker : null;
        if (!speaker || !speaker.Avatar)
        {
            yield break;
        }

        bool inConversation = role.Panel;
        float time = sayTime > 0f || inConversation ? sayTime : 2.5f;
        string text = KeywordDatabase.Convert(say.ToString(), false, false, true);
        currentBubble = speaker.Avatar.CreateSpeechBubble(text, speaker.Avatar.Name, showName, time);
        if (inConversation && currentBubble)
        {
            currentBubble.EnableDespawnGuideOnEOS();
        }

        while (currentBubble && currentBubble.IsSpawned)
        {
            yield return null;
        }
        currentBubble = null;
    }

    IEnumerator Choose()
    {
        selectedChoice = -1;
        var role = Role;
        var choices = new List<ConversationChoice>();
        for (int i = 0; i < choiceNames.Length && i < MaxChoices; i++)
        {
            var port = GetOutputPort("choice" + i);
            choices.Add(new ConversationChoice(choiceNames[i], true, port != null && port.Connection != null ? port.Connection.node : null));
        }
        if (choices.Count == 0)
        {
            yield break;
        }

        // Without a listening player (a role played on its own) the first answer is taken.
        if (!role || !role.Panel)
        {
            selectedChoice = 0;
            yield break;
        }

        bool picked = false;
        role.Panel.OpenChoices(choices, idx =>
        {
            selectedChoice = idx;
            picked = true;
        });
        while (!picked && role.Panel)
        {
            yield return null;
        }
    }

    IEnumerator Function()
    {
        if (!string.IsNullOrWhiteSpace(script))
        {
            yield return MiniscriptUtility.RunScriptCoroutine(script);
        }

        var role = Role;
        // A destiny quest already cleared is not offered again.
        if (questToOffer && role && role.Panel && UIManager.Instance &&
            !SaveManager.Current.GetBool($"DestinyQuest_{questToOffer.id}_Cleared", false))
        {
            var questPanel = UIManager.Instance.GetElement<UI_QuestAcceptPanel>();
            questPanel.SetQuest(questToOffer, null);
            questPanel.Open();
            while (questPanel.IsOpened)
            {
                yield return null;
            }
        }
    }
}
