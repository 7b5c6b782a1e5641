/*
 * Shows a tree-style speech bubble over an actor, waits until its text ends, then holds for
 * waitTime and optionally until the bubble despawns. waitingState links the coroutine to
 * UpdateEvent and RequestSkip: 0 is idle, 1 means the main run is counting waitTimer down, and 2
 * releases the hold, set either by the timer or by a skip. despawnSkip splits skipping into two
 * phases: before the line ends a skip fast-forwards the text, and afterwards it despawns the
 * bubble.
 */
using System;
using System.Collections;
using XNode;
using UnityEngine;

[Node.CreateNodeMenu("컷씬 기타/컷씬 나무 전용 대사", 1000)]
[Node.NodeWidth(360)]
public class CutSceneTreeSayNode : CutSceneNode
{
    [Input(ShowBackingValue.Unconnected, Node.ConnectionType.Multiple, typeConstraint = Node.TypeConstraint.Strict)]
    public TopdownActorRenderingMetadata cutSceneActor;

    public LocalizedString aName = new LocalizedString("");
    public LocalizedString say = new LocalizedString("");
    public float sayTime = 0;
    public float waitTime = 0.666f;
    public bool waitUntilDespawn = true;
    public bool onDespawnGuide = true;
    [Input(ShowBackingValue.Unconnected, ConnectionType.Multiple, typeConstraint = Node.TypeConstraint.Strict)]
    public Loc.KeywordValue keywords;

    [Input(ShowBackingValue.Unconnected, ConnectionType.Multiple, typeConstraint = Node.TypeConstraint.Strict)]
    public CutSceneEmpty from;

    [Output(ShowBackingValue.Never, connectionType = ConnectionType.Override)]
    public CutSceneEmpty to;

    /// <summary>
    /// Timer for the main run's hold; its length is reset to waitTime at the start of every run.
    /// </summary>
    private Timer waitTimer = new Timer(1);
    private UI_SpeechBubble currentFocusedBubble;
    private bool despawnSkip = false;
    private int waitingState = 0;

    /// <summary>
    /// Advances the hold timer only while waitingState is 1 and moves the state to 2 once the timer
    /// reports done, so time spent on the line itself is not counted.
    /// </summary>
    public override void UpdateEvent(float deltaTime)
    {
        base.UpdateEvent(deltaTime);

        if(waitingState == 1)
        {
            if (waitTimer.Update(deltaTime))
            {
                waitingState = 2;
            }
        }
    }

    public override IEnumerator DoMicroEvent()
    {
        // Runs as the main instance, which enables the skip-driven hold and the despawn guide.
        return DoMicroEvent(true);
    }

    public override IEnumerator DoMicroEvent(bool isMain)
    {
        // Resets the timer, state and skip phase first so a node reused across runs starts from
        // idle.
        waitTimer.time = waitTime;
        waitTimer.SetTimer(0);

        waitingState = 0;

        var targetCutSceneActor = GetInputValue<TopdownActorRenderingMetadata>("cutSceneActor");
        // Keyword values from all linked ports, with the field as fallback, drive the placeholder
        // substitution in the line.
        var keyword = GetInputValues<Loc.KeywordValue>("keywords", keywords);

        despawnSkip = false;

        if (targetCutSceneActor)
        {
            var spawned = UIManager.Pool.Spawn<UI_SpeechBubble_Tree>(targetCutSceneActor.transform.position);

            var convertedName = aName.ToString();
            var convertedSay = Loc.Convert(say.ToString(), keyword);
            convertedSay = KeywordDatabase.Convert(convertedSay);

            // Precedence reads this as (!isMain && sayTime == 0) ? 2 : sayTime, so only a non-main
            // run with sayTime 0 gets 2; a main run with 0 passes 0, and any run with 3 passes 3.
            var hasSayTime = !isMain && (sayTime == 0) ? 2 : sayTime;

            spawned.Initialize(targetCutSceneActor.size.y, convertedName, convertedSay, hasSayTime, true, false);

            spawned.speaker = targetCutSceneActor.transform;

            currentFocusedBubble = spawned;

            if (onDespawnGuide && isMain)
            {
                currentFocusedBubble.EnableDespawnGuideOnEOS();
            }
        }
        else
        {
            // No bubble is spawned here; the run still goes through its waits.
            Debug.LogError("Actor 감지하지 못해 해당 말풍선은 스킵됨 : ", this);
        }

        // Waits for the bubble to reach end of speech; a skip in this phase calls Skip on the
        // bubble.
        while (currentFocusedBubble && !currentFocusedBubble.IsEOS)
        {
            yield return null;
        }

        yield return new WaitForSeconds(0.33f);

        // From here on, a skip despawns the bubble instead of skipping text.
        despawnSkip = true;

        if (isMain)
        {
            // Hands the hold over to UpdateEvent and RequestSkip; the loop ends once either of
            // them sets state 2.
            waitingState = 1;

            while(waitingState != 2)
            {
                yield return null;
            }

            waitingState = 0;
        }
        else
        {
            // Non-main runs wait a plain waitTime that a skip cannot shorten.
            yield return new WaitForSeconds(waitTime);
        }

        if (waitUntilDespawn)
        {
            // A skip in this phase despawns the bubble and clears the reference, which also ends
            // this loop.
            while (currentFocusedBubble && currentFocusedBubble.IsSpawned)
            {
                yield return null;
            }
        }

        currentFocusedBubble = null;
    }

    public override void RequestSkip()
    {
        base.RequestSkip();

        if (currentFocusedBubble)
        {
            if (!despawnSkip)
            {
                currentFocusedBubble.Skip();
            }
            else
            {
                currentFocusedBubble.Despawn();
                currentFocusedBubble = null;
            }
        }
        else
        {
            // When no bubble is held, a skip during the hold ends it at once.
            if (waitingState == 1)
            {
                waitingState = 2;
            }
        }
    }

    public override CutSceneNode MoveNext()
    {
        var port = GetOutputPort("to").Connection;
        return port?.node as CutSceneNode;
    }

    /// <summary>
    /// Every port query returns the to field, whichever port is asked.
    /// </summary>
    public override object GetValue(NodePort port)
    {
        return to;
    }
}
