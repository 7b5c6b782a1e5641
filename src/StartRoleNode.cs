using System.Collections;
using XNode;

/// <summary>
/// Start of a role: something the bound NPC does on its own (talk to itself, greet) whenever its
/// criteria input turns true. The chain after it runs once, or again and again unless runOnce.
/// </summary>
[Node.CreateNodeMenu("대화/역할 시작", 1000)]
public class StartRoleNode : ConversationNode
{
    public string roleID = "ROLE";
    public bool runOnce = true;

    [Input(ShowBackingValue.Unconnected, ConnectionType.Override)]
    public bool criteria;

    public override IEnumerator DoSomething()
    {
        yield break;
    }

    public override ConversationNode MoveNext()
    {
        var port = GetOutputPort("to");
        return port != null && port.Connection != null ? port.Connection.node as ConversationNode : null;
    }
}
