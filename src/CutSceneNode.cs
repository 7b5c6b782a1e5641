using System;
using System.Collections;
using XNode;

/// <summary>
/// One step of a cutscene graph. A player runs DoMicroEvent to its end, then follows MoveNext; the
/// player driving the main chain calls UpdateEvent every frame and forwards skip requests.
/// Nodes are found across peers by instanceGuid.
/// </summary>
public abstract class CutSceneNode : Node
{
    /// <summary>
    /// Stable id of this node inside its graph; given once when the node is made and kept in the
    /// asset, so every peer finds the same node by it.
    /// </summary>
    public string instanceGuid = "";

    protected override void Init()
    {
        base.Init();
        if (string.IsNullOrEmpty(instanceGuid))
        {
            instanceGuid = Guid.NewGuid().ToString();
        }
    }

    /// <summary>
    /// What the node does; the graph moves on when it ends.
    /// </summary>
    public abstract IEnumerator DoMicroEvent();

    /// <summary>
    /// isMain is false when the node runs in a sub chain, beside the main chain; nodes that wait
    /// for input use it to run on their own instead.
    /// </summary>
    public virtual IEnumerator DoMicroEvent(bool isMain)
    {
        return DoMicroEvent();
    }

    /// <summary>
    /// The next node, or null where the chain ends.
    /// </summary>
    public abstract CutSceneNode MoveNext();

    /// <summary>
    /// Called every frame while the node runs in the main chain; nodes that count time override
    /// it.
    /// </summary>
    public virtual void UpdateEvent(float deltaTime)
    {
    }

    /// <summary>
    /// The player pressed skip while this node runs; nodes that show text or wait override it.
    /// </summary>
    public virtual void RequestSkip()
    {
    }

    /// <summary>
    /// The node's coroutine was stopped from outside; nodes that leave something on screen take it
    /// away here.
    /// </summary>
    public virtual void ForceStopMicroEvent()
    {
    }
}
