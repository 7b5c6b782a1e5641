using System.Collections;
using UnityEngine;

/// <summary>
/// A clip of a CutScenePlayer that plays one cutscene graph: the main chain node by node, with the
/// sub chains running beside it, and ends once every chain has ended. It lends the scene's actors,
/// positions and lights to the nodes through ICutSceneWithActors.
/// </summary>
public class CutSceneClip_Basic : MonoBehaviour, ICutSceneWithActors
{
    public CutSceneGraph graph;

    [Header("Scene")]
    public CutSceneActor[] actors = new CutSceneActor[0];
    public CutScenePosition[] positions = new CutScenePosition[0];
    public CutSceneLight[] lights = new CutSceneLight[0];

    CutSceneNode currentNode;

    int runningSubChains;

    public CutScenePosition[] GetPositions()
    {
        return positions;
    }

    public CutSceneActor[] GetActors()
    {
        return actors;
    }

    public CutSceneLight[] GetLights()
    {
        return lights;
    }

    /// <summary>
    /// Plays the graph to its end. The nodes run on the combat manager when there is one, as the
    /// player's own coroutine does, so they go on if this object is disabled.
    /// </summary>
    public virtual IEnumerator CutScene()
    {
        if (!graph)
        {
            yield break;
        }

        runningSubChains = 0;
        foreach (CutSceneEntryNode_Sub subNode in graph.GetCutSceneSubNodes())
        {
            runningSubChains++;
            Runner.StartCoroutine(SubChainCoroutine(subNode));
        }

        currentNode = graph.GetCutSceneBeginNode();
        while (currentNode)
        {
            bool done = false;
            Runner.StartCoroutine(NodeCoroutine(currentNode, () => done = true));
            while (!done)
            {
                currentNode.UpdateEvent(Time.deltaTime);
                yield return null;
            }

            currentNode = currentNode.MoveNext();
        }

        while (runningSubChains > 0)
        {
            yield return null;
        }
    }

    MonoBehaviour Runner => CombatManager.Instance ? (MonoBehaviour)CombatManager.Instance : this;

    IEnumerator NodeCoroutine(CutSceneNode node, System.Action onEnd)
    {
        yield return node.DoMicroEvent();
        onEnd();
    }

    IEnumerator SubChainCoroutine(CutSceneEntryNode_Sub entry)
    {
        CutSceneNode node = entry;
        while (node)
        {
            yield return node.DoMicroEvent(false);
            node = node.MoveNext();
        }
        runningSubChains--;
    }
}
