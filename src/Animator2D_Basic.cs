using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Sprite animator driven by an AnimationSet: it plays one state's frames at a time and moves
/// between states by the transitions it is given (FSMTransitionMetadata). A transition without
/// transitionOnEnd fires as soon as its criteria holds; one with transitionOnEnd fires when the
/// state's last frame has run out. A state with no end transition that fires loops (or holds its
/// last frame when the state does not loop). Reaching "EXIT" stops the animator and raises onExit.
/// Subclasses put the frames on a SpriteRenderer, an Image or several of them.
/// </summary>
public abstract class Animator2D_Basic : MonoBehaviour
{
    public const string EntryStateName = "IDLE";
    public const string ExitStateName = "EXIT";

    [Header("Animation")]
    public AnimationSet currentSet;
    [SerializeField]
    protected string entryState = EntryStateName;
    [SerializeField]
    protected EAnimator2DFrameMoveType frameMoveType = EAnimator2DFrameMoveType.SCALED;

    [Header("Multiplayer")]
    // Material put back when an effect stops being transparent; taken from the renderer if empty.
    [SerializeField]
    protected Material defaultMaterial;

    /// <summary>
    /// Raised once each time the animator reaches EXIT.
    /// </summary>
    public event Action onExit;

    public bool IsReady { get; private set; }

    /// <summary>
    /// Name of the state being played ("" before the first state).
    /// </summary>
    public string CurrentStateName => currentStateName;

    private readonly Dictionary<int, AnimationSet.StateInfo> states = new Dictionary<int, AnimationSet.StateInfo>();
    private readonly Dictionary<int, string> stateNames = new Dictionary<int, string>();
    private readonly List<FSMTransition> transitions = new List<FSMTransition>();
    private readonly Dictionary<int, Func<float>> speedGetters = new Dictionary<int, Func<float>>();

    private AnimationSet builtSet;
    private int currentStateHash;
    private string currentStateName = "";
    private AnimationSet.StateInfo currentState;
    private int frameIdx;
    private float frameTimer;
    private bool isStateEnded;
    private bool isExited;
    private bool isFrameEventPending;

    // Frame event receivers by name: [AnimatorEvent] methods on this object and its parents, and the
    // plain methods looked up for other names.
    private Dictionary<string, List<(MonoBehaviour target, MethodInfo method)>> eventReceivers;

    protected virtual void Awake()
    {
        EnsureReady();
    }

    protected virtual void Update()
    {
        float deltaTime = frameMoveType == EAnimator2DFrameMoveType.UNSCALED ? Time.unscaledDeltaTime : Time.deltaTime;
        Step(deltaTime);
    }

    #region Renderer access (subclasses)

    protected abstract void FindRenderers();
    protected abstract void ApplySprite(Sprite sprite);
    protected abstract Material GetRenderMaterial();
    protected abstract void SetRenderMaterial(Material material);

    public abstract void SetColor(Color color);
    public abstract Color GetColor();
    public abstract void SetSize(Vector2 size);
    public abstract Vector2 GetSize();

    #endregion

    /// <summary>
    /// Builds the state table once the renderers are known and enters the entry state. Callers may
    /// set transitions before this object's Awake, so every public entry point calls it.
    /// </summary>
    protected void EnsureReady()
    {
        if (IsReady && builtSet == currentSet)
        {
            return;
        }

        bool firstTime = !IsReady;
        FindRenderers();
        if (firstTime && !defaultMaterial)
        {
            defaultMaterial = GetRenderMaterial();
        }

        BuildStates();
        IsReady = true;

        if (firstTime)
        {
            EnterState(AnimHashContainer.Instance.GetHash(entryState));
        }
        else if (!isExited)
        {
            // A new set: the state being played starts over with the new set's frames.
            EnterState(currentStateHash);
        }
    }

    private void BuildStates()
    {
        builtSet = currentSet;
        states.Clear();
        if (!currentSet)
        {
            return;
        }

        foreach (AnimationSet.StateInfo info in currentSet.sprites)
        {
            if (info == null || string.IsNullOrEmpty(info.state))
            {
                continue;
            }

            int hash = AnimHashContainer.Instance.GetHash(info.state);
            // The first state of a name wins.
            if (!states.ContainsKey(hash))
            {
                states.Add(hash, info);
                stateNames[hash] = info.state;
            }
        }
    }

    /// <summary>
    /// Restarts from the entry state's first frame, also after EXIT.
    /// </summary>
    public void SetEntryState()
    {
        EnsureReady();
        EnterState(AnimHashContainer.Instance.GetHash(entryState));
    }

    /// <summary>
    /// Replaces the transitions; the state being played goes on.
    /// </summary>
    public void SetTransition(List<FSMTransitionMetadata> metadatas)
    {
        EnsureReady();
        transitions.Clear();
        if (metadatas == null)
        {
            return;
        }

        foreach (FSMTransitionMetadata metadata in metadatas)
        {
            if (metadata == null)
            {
                continue;
            }

            FSMTransition transition = metadata.ToTransition();
            stateNames[transition.fromState] = metadata.fromState;
            stateNames[transition.toState] = metadata.toState;
            transitions.Add(transition);
        }
    }

    /// <summary>
    /// Multiplies the playing speed of one state by what the getter returns; the getter is read on
    /// every frame the state plays, so later changes take effect at once.
    /// </summary>
    public void SetAnimationSpeed(string state, Func<float> speed)
    {
        int hash = AnimHashContainer.Instance.GetHash(state);
        if (speed == null)
        {
            speedGetters.Remove(hash);
            return;
        }

        speedGetters[hash] = speed;
    }

    /// <summary>
    /// Shows a sprite at once; the next frame of the animation replaces it.
    /// </summary>
    public void SetSprite(Sprite sprite)
    {
        EnsureReady();
        ApplySprite(sprite);
    }

    public void SetSizeY(float y)
    {
        Vector2 size = GetSize();
        size.y = y;
        SetSize(size);
    }

    // 멀티플레이시 자신이 아닌 타인의 fx의 단계에 따라서 아예보이지 않게 하거나 투명하게 만듬.
    /// <summary>
    /// ownerIndex 0 is a party member's effect (option "PartyMemberFX", default 1) and 1 the
    /// player's own ("MyFX", default 0). Option 1 gives alpha 0.5, 2 gives 0.15 and 3 hides the
    /// effect; anything else, or isTransparent false, restores the default material and full alpha.
    /// </summary>
    public void SetTransparentOnMultiplayer(bool isTransparent, int ownerIndex)
    {
        EnsureReady();

        int type = 0;
        if (isTransparent && OptionsBinding.Instance != null)
        {
            if (ownerIndex == 0)
            {
                type = OptionsBinding.Instance.Options.GetInt("PartyMemberFX", 1);
            }
            else if (ownerIndex == 1)
            {
                type = OptionsBinding.Instance.Options.GetInt("MyFX", 0);
            }
        }

        float alpha;
        switch (type)
        {
            case 1:
                alpha = 0.5f;
                break;
            case 2:
                alpha = 0.15f;
                break;
            case 3:
                alpha = 0f;
                break;
            default:
                alpha = 1f;
                break;
        }

        if (alpha < 1f && CombatManager.Instance)
        {
            SetRenderMaterial(CombatManager.Instance.spriteLitMaterial);
        }
        else if (alpha >= 1f)
        {
            SetRenderMaterial(defaultMaterial);
        }

        Color color = GetColor();
        color.a = alpha;
        SetColor(color);
    }

    #region Playing

    private void EnterState(int hash)
    {
        currentStateHash = hash;
        currentStateName = stateNames.TryGetValue(hash, out string stateName) ? stateName : "";
        frameIdx = 0;
        frameTimer = 0f;

        if (hash == AnimHashContainer.Instance.GetHash(ExitStateName))
        {
            currentState = null;
            isStateEnded = true;
            isFrameEventPending = false;
            isExited = true;
            onExit?.Invoke();
            return;
        }

        isExited = false;
        states.TryGetValue(hash, out currentState);
        // A state the set lacks has no frames and counts as ended at once.
        isStateEnded = currentState == null || currentState.timeline.Count == 0;
        ShowFrame();
    }

    private void ShowFrame()
    {
        if (currentState == null || frameIdx >= currentState.timeline.Count)
        {
            isFrameEventPending = false;
            return;
        }

        AnimationSet.FrameInfo frame = currentState.timeline[frameIdx];
        if (frame != null)
        {
            ApplySprite(frame.sprite);
        }
        isFrameEventPending = frame != null && !string.IsNullOrEmpty(frame.eventName);
    }

    private float CurrentFrameDuration()
    {
        AnimationSet.FrameInfo frame = currentState.timeline[frameIdx];
        // A frame of no length would never let time move on.
        return frame != null ? Mathf.Max(frame.duration, 0.0001f) : 0.0001f;
    }

    private float CurrentSpeed()
    {
        if (speedGetters.TryGetValue(currentStateHash, out Func<float> getter))
        {
            return Mathf.Max(0f, getter());
        }
        return 1f;
    }

    /// <summary>
    /// Runs the animator for deltaTime seconds: at most one transition a step, as many frames as
    /// the time covers.
    /// </summary>
    private void Step(float deltaTime)
    {
        EnsureReady();
        if (isExited)
        {
            return;
        }

        FirePendingFrameEvent();
        if (isExited || !isActiveAndEnabled)
        {
            return;
        }

        if (TryTransition(false))
        {
            return;
        }

        if (isStateEnded)
        {
            TryTransition(true);
            return;
        }

        frameTimer += deltaTime * CurrentSpeed();
        // Bounds the loop when a tiny frame meets a long step.
        int guard = 10000;
        while (!isStateEnded && frameTimer >= CurrentFrameDuration() && guard-- > 0)
        {
            frameTimer -= CurrentFrameDuration();

            if (frameIdx + 1 < currentState.timeline.Count)
            {
                frameIdx++;
                ShowFrame();
            }
            else
            {
                if (TryTransition(true))
                {
                    return;
                }

                if (currentState.loop)
                {
                    frameIdx = 0;
                    ShowFrame();
                }
                else
                {
                    isStateEnded = true;
                    frameTimer = 0f;
                }
            }

            FirePendingFrameEvent();
            if (isExited || !isActiveAndEnabled)
            {
                return;
            }
        }
    }

    private bool TryTransition(bool onEnd)
    {
        // A copy, since a criteria or onExit handler may set new transitions.
        foreach (FSMTransition transition in transitions.ToArray())
        {
            if (transition.fromState != currentStateHash || transition.transitionOnEnd != onEnd)
            {
                continue;
            }

            if (transition.transitionCriteria == null || transition.transitionCriteria())
            {
                EnterState(transition.toState);
                return true;
            }
        }
        return false;
    }

    #endregion

    #region Frame events

    private void FirePendingFrameEvent()
    {
        if (!isFrameEventPending || currentState == null || frameIdx >= currentState.timeline.Count)
        {
            isFrameEventPending = false;
            return;
        }

        isFrameEventPending = false;
        string eventName = currentState.timeline[frameIdx].eventName;
        if (eventReceivers == null)
        {
            CollectEventReceivers();
        }

        if (!eventReceivers.TryGetValue(eventName, out var receivers))
        {
            receivers = FindPlainReceiver(eventName);
            if (receivers == null)
            {
                Debug.LogWarning($"{name} : [AnimatorEvent] {eventName}을 찾을 수 없습니다.", gameObject);
                return;
            }
            eventReceivers.Add(eventName, receivers);
        }

        foreach (var (target, method) in receivers)
        {
            if (target)
            {
                method.Invoke(target, null);
            }
        }
    }

    // As with Unity's animation events, a frame may also name a plain method (a pooled warning's
    // Despawn, SpriteFx's SetAlpha*): the nearest component that has one, on this object or a parent.
    private List<(MonoBehaviour, MethodInfo)> FindPlainReceiver(string methodName)
    {
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        foreach (MonoBehaviour behaviour in GetComponentsInParent<MonoBehaviour>(true))
        {
            MethodInfo method = behaviour.GetType().GetMethod(methodName, flags, null, Type.EmptyTypes, null);
            if (method != null)
            {
                return new List<(MonoBehaviour, MethodInfo)> { (behaviour, method) };
            }
        }
        return null;
    }

    private void CollectEventReceivers()
    {
        eventReceivers = new Dictionary<string, List<(MonoBehaviour, MethodInfo)>>();
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        foreach (MonoBehaviour behaviour in GetComponentsInParent<MonoBehaviour>(true))
        {
            for (Type type = behaviour.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                foreach (MethodInfo method in type.GetMethods(flags | BindingFlags.DeclaredOnly))
                {
                    if (method.GetParameters().Length != 0 || method.GetCustomAttribute<AnimatorEventAttribute>() == null)
                    {
                        continue;
                    }

                    if (!eventReceivers.TryGetValue(method.Name, out var list))
                    {
                        list = new List<(MonoBehaviour, MethodInfo)>();
                        eventReceivers.Add(method.Name, list);
                    }

                    // An override found again on a base type is called once.
                    if (!list.Exists(r => r.Item1 == behaviour && r.Item2.GetBaseDefinition() == method.GetBaseDefinition()))
                    {
                        list.Add((behaviour, method));
                    }
                }
            }
        }
    }

    #endregion
}
