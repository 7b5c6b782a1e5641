using UnityEngine;
using XNode;

/// <summary>
/// A position of the playing cutscene, named by its id among the positions its clip lends
/// (ICutSceneWithActors); nodes that need a place (the camera's, an actor's) take it through their
/// Transform inputs.
/// </summary>
[Node.CreateNodeMenu("컷씬 배우/컷씬 위치", 1000)]
public class CutScenePositionNode : Node
{
    public string positionID = "NONAME";

    [Output(ShowBackingValue.Never, ConnectionType.Multiple)]
    public Transform position;

    public override object GetValue(NodePort port)
    {
        var scene = CutSceneActorNode.PlayingScene;
        if (scene != null && scene.GetPositions() != null)
        {
            foreach (var each in scene.GetPositions())
            {
                if (each != null && each.positionID == positionID)
                {
                    return each.position;
                }
            }
        }
        return null;
    }
}
