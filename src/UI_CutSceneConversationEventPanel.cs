/*
 * Runs a cutscene graph as a conversation panel while hiding the HUDs and showing a letterbox.
 * SetCutSceneGraph must supply the graph before the panel opens, because OnOpened reads it
 * straight away. The main coroutine walks nodes from the begin node and sub coroutines walk each
 * sub entry node in parallel. Each sub coroutine removes its node from currentSubNodes when it
 * ends. The main coroutine waits for that list to empty before calling Close, which restores the
 * HUDs and resets the camera's temporary target.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class UI_CutSceneConversationEventPanel : UIBase
{
    public UIRoot hud;
    public UIRoot dynamicHUD;
    public UI_EventLetterBox letterBox;

    CutSceneGraph currentGraph;
    CutSceneNode currentNode;

    List<CutSceneNode> currentSubNodes = new List<CutSceneNode>();
    

    private void Update()
    {
        if (currentNode)
        {
            // Only the main-chain node receives per-frame updates; sub-chain nodes get none here.
            currentNode.UpdateEvent(Time.deltaTime);
        }
    }

    public override void OnOpened()
    {
        base.OnOpened();

        if (hud)
        {
            hud.MakeVisible(false);
        }

        if (dynamicHUD)
        {
            dynamicHUD.MakeVisible(false);
        }

        if (letterBox)
        {
            letterBox.Open();
        }

        // The main coroutine starts before currentSubNodes is filled below. This is fine because
        // it yields at least once before it first checks the list.
        StartCoroutine(StartCutSceneCoroutine(currentGraph));

        currentSubNodes.Clear();
        foreach (var subNode in currentGraph.GetCutSceneSubNodes())
        {
            currentSubNodes.Add(subNode);
            StartCoroutine(StartSubCutSceneCoroutine(subNode));
        }


    }

    public override void Close()
    {
        base.Close();


        GameCamera.Instance.targetTracker.ResetTempTarget();

        currentSubNodes.Clear();

        if (hud)
        {
            hud.MakeVisible(true);
        }

        if (dynamicHUD)
        {
            dynamicHUD.MakeVisible(true);
        }

        if (letterBox)
        {
            letterBox.Close();
        }
    }

    public void SetCutSceneGraph(CutSceneGraph graph)
    {
        currentGraph = graph;
    }

    IEnumerator StartCutSceneCoroutine(CutSceneGraph graph)
    {
        Debug.Log("Cut Scene Conversation Event");

        currentNode = graph.GetCutSceneBeginNode();

        while (currentNode)
        {
            // Waits for the node's event to finish, then moves to the next node, and waits one
            // more frame between nodes.
            yield return currentNode.DoMicroEvent();
            currentNode = currentNode.MoveNext();

            yield return null;
        }
        currentNode = null;

        yield return null;

        // Holds the panel open until every sub chain has finished and removed itself from
        // currentSubNodes.
        while (currentSubNodes.Count > 0)
        {
            yield return null;
        }

        Close();
  
    }

    IEnumerator StartSubCutSceneCoroutine(CutSceneEntryNode_Sub node)
    {
        try
        {
            var currentNode = (CutSceneNode)node;

            while (currentNode)
            {
                yield return currentNode.DoMicroEvent(false);
                currentNode = currentNode.MoveNext();

                yield return null;
            }
        }
        finally
        {
            // Removing the node here, in finally, is what lets the main coroutine's wait loop end.
            currentSubNodes.Remove(node);
        }
    }


    /// <summary>
    /// Only the main-chain node can be skipped; sub chains run to the end.
    /// </summary>
    public void SkipRequest()
    {
        if(currentNode)
        {
            currentNode.RequestSkip();
        }
    }
}
