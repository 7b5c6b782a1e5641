using System.Collections;
using XNode;

/// <summary>
/// Start of a sub chain, which runs beside the main chain of its graph (side characters talking
/// while the main scene goes on). It does nothing itself.
/// </summary>
[Node.CreateNodeMenu("컷씬 서브 시작", 1000)]
public class CutSceneEntryNode_Sub : CutSceneNode
{
    [Output(ShowBackingValue.Never, connectionType = ConnectionType.Override)]
    public CutSceneEmpty to;

    public override IEnumerator DoMicroEvent()
    {
        yield break;
    }

    public override CutSceneNode MoveNext()
    {
        var port = GetOutputPort("to").Connection;
        return port?.node as CutSceneNode;
    }

    public override object GetValue(NodePort port)
    {
        return to;
    }
}
