using System.Collections.Generic;
using UnityEngine;
using XNode;

/// <summary>
/// A cutscene: one main chain of nodes linked "to" → "from", plus sub chains that each start at a
/// CutSceneEntryNode_Sub and run beside it.
/// </summary>
[CreateAssetMenu(fileName = "New CutScene Graph", menuName = "CutScene/CutScene Graph")]
public class CutSceneGraph : NodeGraph
{
    /// <summary>
    /// The first node of the main chain: the first node in the list that is not a sub entry and
    /// that no other node leads into. Null for an empty graph.
    /// </summary>
    public CutSceneNode GetCutSceneBeginNode()
    {
        foreach (Node node in nodes)
        {
            if (node is CutSceneNode cutSceneNode && !(node is CutSceneEntryNode_Sub))
            {
                NodePort from = node.GetInputPort("from");
                if (from == null || !from.IsConnected)
                {
                    return cutSceneNode;
                }
            }
        }
        return null;
    }

    public IEnumerable<CutSceneEntryNode_Sub> GetCutSceneSubNodes()
    {
        var result = new List<CutSceneEntryNode_Sub>();
        foreach (Node node in nodes)
        {
            if (node is CutSceneEntryNode_Sub sub)
            {
                result.Add(sub);
            }
        }
        return result;
    }

    public CutSceneNode GetNodeByGuid(string guid)
    {
        if (string.IsNullOrEmpty(guid))
        {
            return null;
        }
        foreach (Node node in nodes)
        {
            if (node is CutSceneNode cutSceneNode && cutSceneNode.instanceGuid == guid)
            {
                return cutSceneNode;
            }
        }
        return null;
    }
}
