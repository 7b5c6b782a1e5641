using FMODUnity;
using TMPro;
using UnityEngine;

/// <summary>
/// Pooled speech bubble over a speaker. The text types out; when it is all shown the bubble is at
/// its end of speech (EOS). With a show time it goes that long after EOS; with 0 it stays until
/// its owner despawns it. A skip during typing shows the whole text at once.
/// </summary>
public class UI_SpeechBubble : UI_ObjectPoolable
{
    [Header("Text")]
    public TextMeshProUGUI nameText;
    public GameObject nameRoot;
    public TextMeshProUGUI speechText;
    [Tooltip("초당 출력 글자 수")]
    public float typingSpeed = 30f;

    [Header("Bubble")]
    public RectTransform bubbleRoot;
    [Tooltip("말꼬리")]
    public GameObject pointObject;
    [Tooltip("말이 끝나면 보이는 '다음' 표시")]
    public GameObject despawnGuideObject;

    /// <summary>
    /// The transform the bubble follows; null leaves it where it was spawned.
    /// </summary>
    public Transform speaker;

    private float height;
    private float showTime;
    private float typedCharacters;
    private float eosElapsed;
    private bool typing;
    private bool despawnGuideOnEOS;
    private StudioEventEmitter speechSound;
    private TopdownActorRenderingMetadata topdownActor;
    private int lastSoundCharacter;

    public string Name { get; private set; } = "";
    public string Context { get; private set; } = "";

    /// <summary>
    /// True once the whole text is shown.
    /// </summary>
    public bool IsEOS { get; private set; }

    public override EUIObjectPoolingParent GetParent() => EUIObjectPoolingParent.World;

    public override void OnSpawn()
    {
        speaker = null;
        topdownActor = null;
        speechSound = null;
        despawnGuideOnEOS = false;
        if (despawnGuideObject)
        {
            despawnGuideObject.SetActive(false);
        }
    }

    public override void OnDespawn()
    {
        speaker = null;
        topdownActor = null;
        speechSound = null;
    }

    /// <summary>
    /// Sets the bubble up: height above the speaker, the name (empty hides it), the text, the time
    /// it stays after the text is shown (0 stays), whether it has its tail, and whether the text
    /// types out or shows at once.
    /// </summary>
    public void Initialize(float height, string name, string context, float time, bool hasPoint = true, bool typing = true)
    {
        this.height = height;
        Name = name ?? "";
        Context = context ?? "";
        showTime = time;
        eosElapsed = 0f;
        lastSoundCharacter = 0;

        if (nameText)
        {
            nameText.text = Name;
        }
        if (nameRoot)
        {
            nameRoot.SetActive(!string.IsNullOrEmpty(Name));
        }
        if (pointObject)
        {
            pointObject.SetActive(hasPoint);
        }
        if (speechText)
        {
            speechText.text = Context;
        }

        this.typing = typing && typingSpeed > 0f && Context.Length > 0;
        typedCharacters = this.typing ? 0f : Context.Length;
        IsEOS = !this.typing;
        ApplyVisibleCharacters();
        RefreshDespawnGuide();
        FollowSpeaker();
    }

    public void SetTopdownActor(TopdownActorRenderingMetadata actor)
    {
        topdownActor = actor;
        FollowSpeaker();
    }

    public void SetSpeechSound(StudioEventEmitter sound)
    {
        speechSound = sound;
    }

    /// <summary>
    /// The "continue" mark shows once the text is all out.
    /// </summary>
    public void EnableDespawnGuideOnEOS()
    {
        despawnGuideOnEOS = true;
        RefreshDespawnGuide();
    }

    public void DisableDespawnGuideOnEOS()
    {
        despawnGuideOnEOS = false;
        RefreshDespawnGuide();
    }

    /// <summary>
    /// Shows the whole text at once.
    /// </summary>
    public void Skip()
    {
        typedCharacters = Context.Length;
        typing = false;
        ReachEOS();
    }

    private void Update()
    {
        if (!IsSpawned) return;

        if (typing)
        {
            typedCharacters += Time.deltaTime * typingSpeed;
            int shown = Mathf.Min(Context.Length, Mathf.FloorToInt(typedCharacters));

            // One blip of the speech sound per few letters typed.
            if (speechSound && shown - lastSoundCharacter >= 3)
            {
                lastSoundCharacter = shown;
                speechSound.Play();
            }

            if (shown >= Context.Length)
            {
                typing = false;
                ReachEOS();
            }
            ApplyVisibleCharacters();
        }
        else if (IsEOS && showTime > 0f)
        {
            eosElapsed += Time.deltaTime;
            if (eosElapsed >= showTime)
            {
                Despawn();
            }
        }
    }

    private void LateUpdate()
    {
        FollowSpeaker();
    }

    private void ReachEOS()
    {
        IsEOS = true;
        eosElapsed = 0f;
        ApplyVisibleCharacters();
        RefreshDespawnGuide();
    }

    private void ApplyVisibleCharacters()
    {
        if (speechText)
        {
            speechText.maxVisibleCharacters = IsEOS ? int.MaxValue / 2 : Mathf.FloorToInt(typedCharacters);
        }
    }

    private void RefreshDespawnGuide()
    {
        if (despawnGuideObject)
        {
            despawnGuideObject.SetActive(despawnGuideOnEOS && IsEOS);
        }
    }

    private void FollowSpeaker()
    {
        if (topdownActor)
        {
            height = topdownActor.YPos + topdownActor.size.y;
        }
        if (speaker)
        {
            transform.position = speaker.position + Vector3.up * height;
        }
    }
}
