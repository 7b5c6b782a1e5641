/*
 * Plays a conversation cut scene by walking a node graph from its begin node. First it builds the
 * actor list that nodes read through GetActors, making sure it contains a "PLAYER" entry. Until
 * the first run, GetActors returns null.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class NetworkCutSceneClip_Conversation : MonoBehaviour
{
    public CutSceneActor[] topdownObjects = new CutSceneActor[0];
    private CutSceneActor[] baked;
    public CutScenePosition[] positions = new CutScenePosition[0];
    public CutSceneGraph graph;

    private CutSceneNode currentNode;

    public IEnumerator CutSceneEachClient()
    {
        List<CutSceneActor> caches = new List<CutSceneActor>();
        foreach (var en in topdownObjects)
        {
            caches.Add(en);
        }

        bool playerFound = false;

        foreach (var en in topdownObjects)
        {
            if(en.actorID == "PLAYER")
            {
                playerFound = true;
                break;
            }
        }

        // Example: if topdownObjects holds only an actor with ID "GUARD", the actor list becomes
        // ["GUARD", "PLAYER"], and "PLAYER" is bound to the observer's rendering metadata.
        if (!playerFound)
        {
            caches.Add(new CutSceneActor() { actorID = "PLAYER", obj = GameCamera.Instance.Observer.GetComponent<TopdownActorRenderingMetadata>() });
        }

        baked = caches.ToArray();

        currentNode = graph.GetCutSceneBeginNode();
        // Each node's event runs to completion before MoveNext chooses the next node, and there is
        // one extra frame between nodes. A null next node ends the conversation.
        while (currentNode)
        {
            Debug.Log("현재 노드 : " + currentNode.name);
            yield return currentNode.DoMicroEvent();
            currentNode = currentNode.MoveNext();
            yield return null;
        }
    }

    public CutSceneActor[] GetActors()
    {
        return baked;
    }

    public CutScenePosition[] GetPositions()
    {
        return positions;
    }

    public void RpcCreateFx()
    {
    }
}
