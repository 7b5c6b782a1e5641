using System.Collections;
using UnityEngine;
using XNode;
using Mirror;

[NodeWidth(360)]
[CreateNodeMenu("컷씬 대사", 1000)]
public class CutSceneSayNode : CutSceneNode
{
    [Tooltip("말풍선에 표시할 화자 이름(로컬 키). showName이 꺼져 있으면 표시되지 않음.")]
    public LocalizedString aName = new LocalizedString("");
    [Tooltip("실제 대사 내용(로컬 키).")]
    public LocalizedString say = new LocalizedString("");
    [Input(typeConstraint = TypeConstraint.Strict)]
    public TopdownActorRenderingMetadata cutSceneActor;
    [Input(typeConstraint = TypeConstraint.Strict)]
    public CutSceneEmpty from;
    public Loc.KeywordValue keywords;
    [Output(connectionType = ConnectionType.Override)]
    public CutSceneEmpty to;
    [Tooltip("대사가 끝난 뒤 추가로 기다리는 시간(초). 다음 노드로 넘어가기 전의 여유 시간.")]
    public float waitTime = 0.666f;
    [Tooltip("켜짐: 말풍선이 완전히 사라질 때까지 기다린 뒤 다음으로 진행(대사끼리 안 겹침).\n꺼짐: 사라지는 연출을 기다리지 않고 바로 다음 진행(다음 대사와 살짝 겹칠 수 있음, 더 빠름).")]
    public bool waitUntilDespawn = true;
    [Tooltip("켜짐: '계속하려면 누르세요' 안내(엔터 프롬프트)를 띄우고 입력을 기다림.\n자동으로 재생·소멸시키려면 꺼야 함.")]
    public bool onDespawnGuide = true;
    [Tooltip("화자 이름표(aName)를 말풍선에 표시할지 여부.")]
    public bool showName = true;
    [Tooltip("말풍선 종류 (일반/생각 등 모양).")]
    public ESpeechBubbleType speechBubbleType;
    [Tooltip("말풍선이 떠 있는 시간(초). 0이면 (메인 재생 시) 입력을 눌러야 넘어감. 양수면 그 시간 뒤 자동으로 사라짐.")]
    public float sayTime;

    /// <summary>
    /// This is the bubble currently shown. RequestSkip and ForceStopMicroEvent act on it, and it is
    /// cleared when the node finishes.
    /// </summary>
    UI_SpeechBubble currentFocusedBubble;
    /// <summary>
    /// It stays false while text is typing, so a skip completes the text. Once set true, a skip
    /// despawns the bubble instead.
    /// </summary>
    bool despawnSkip;
    // 입력 대기 상태: 0=대기없음, 1=입력 기다리는 중(진행 보류), 2=입력을 받았으니 진행
    int waitingState = 0;

    Timer waitTimer = new Timer(1f);

    [Tooltip("특수 캔버스에 말풍선을 그릴지 여부(특정 연출용). 보통은 꺼둠.")]
    public bool useCustomCanvas;
    public override void UpdateEvent(float deltaTime)
    {
        base.UpdateEvent(deltaTime);
        // While waiting for input, this timer also releases the wait after waitTime seconds if no
        // input arrives.
        if (waitingState == 1 && waitTimer.Update(deltaTime))
            waitingState = 2;
    }

    public override IEnumerator DoMicroEvent()
    {
        return DoMicroEvent(true);
    }
    /// <summary>
    /// The timer, wait state and skip flag are reset first because the same node can be played
    /// again.
    /// </summary>
    public override IEnumerator DoMicroEvent(bool isMain)
    {
        // 입력 대기 플래그 초기화
        waitTimer.time = waitTime;
        waitTimer.SetTimer(0f);
        waitingState = 0;
        TopdownActorRenderingMetadata targetCutSceneActor = GetInputValue<TopdownActorRenderingMetadata>("cutSceneActor", null);
        Loc.KeywordValue[] keywordValues = GetInputValues<Loc.KeywordValue>("keywords");
        despawnSkip = false;
        if (targetCutSceneActor)
        {
            string a = Loc.Convert(say.ToString(), keywordValues);
            a = KeywordDatabase.Convert(a, false, false, true);
            // 메인 재생(isMain=true)에서 sayTime이 0이면 입력을 기다림(스킵 대기). 양수면 그 시간 뒤 자동 소멸.
            float showTime = !isMain && sayTime == 0f ? 2f : sayTime;
            if (!useCustomCanvas)
                currentFocusedBubble = UnitAvatar.CreateSpeechBubble(speechBubbleType, targetCutSceneActor.transform, targetCutSceneActor.size.y, aName.ToString(), a, showName, showTime);
            else
                currentFocusedBubble = UnitAvatar.CreateSpeechBubbleCustomCanvas(speechBubbleType, targetCutSceneActor.transform, targetCutSceneActor.size.y, aName.ToString(), a, showName, showTime);
            // The continue prompt appears only on main playback, and only with a local cutscene
            // player or on the server.
            if (onDespawnGuide && isMain && (CutScenePlayer.Current || NetworkServer.active))
                currentFocusedBubble.EnableDespawnGuideOnEOS();
            while (currentFocusedBubble && !currentFocusedBubble.IsEOS)
                yield return null;
            // 타이핑이 끝난 직후의 버튼 입력을 잡고 다음으로 넘어가지 않도록 최소 대기
            yield return new WaitForSeconds(0.33f);

            // From this point on, a skip despawns the bubble rather than finishing the typing.
            despawnSkip = true;
            if (isMain)
            {
                // 메인 재생: 입력/스킵(RequestSkip) 또는 대기 타이머가 끝나면 waitingState 2.
                waitingState = 1;
                while (waitingState != 2)
                    yield return null;
                waitingState = 0;
            }
            else
            {
                // 메인 재생이 아니면: 입력 대기 없이 waitTime 후 진행
                yield return new WaitForSeconds(waitTime);
            }
        }
        if (waitUntilDespawn)
            while (currentFocusedBubble && currentFocusedBubble.IsSpawned)
                yield return null;
        currentFocusedBubble = null;
    }

    /// <summary>
    /// This despawns any bubble and clears the input wait, so a stopped node leaves no bubble on
    /// screen and no pending wait state.
    /// </summary>
    public override void ForceStopMicroEvent()
    {
        base.ForceStopMicroEvent();
        if (currentFocusedBubble)
        {
            currentFocusedBubble.Despawn();
            currentFocusedBubble = null;
        }
        waitingState = 0;
    }

    public override void RequestSkip()
    {
        base.RequestSkip();

        if (CutScenePlayer.Current || NetworkServer.active)
        {
            // 말풍선이 있으면 타이핑 중엔 스킵, 이후엔 소멸. 말풍선이 없고 입력 대기 중이면 대기 해제.
            if (currentFocusedBubble)
            {
                if(!despawnSkip)
                    currentFocusedBubble.Skip();
                else
                {
                    currentFocusedBubble.Despawn();
                    currentFocusedBubble = null;
                }
            }
            else if (waitingState == 1)
            {
                waitingState = 2; // 유저 입력 대기 해제
            }
        }
        else
        {
            // 클라는 스킵만 지원(말풍선 타이핑 중이면 스킵)
            if (currentFocusedBubble)
                currentFocusedBubble.Skip();
        }
    }

    public override CutSceneNode MoveNext()
    {
        NodePort nodePort = GetOutputPort("to").Connection;
        if (nodePort != null)
            return nodePort.node as CutSceneNode;
        else
            return null;
    }

    /// <summary>
    /// Every output port reads back the "to" value.
    /// </summary>
    public override object GetValue(NodePort port)
    {
        return to;
    }
}
