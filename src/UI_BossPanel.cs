using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shown during a boss's intro, death and phase change cutscenes. Unless it is the first time the
/// scene is seen, the player can vote to skip it (the skip button or the submit input); the boss
/// skips once every player has voted, and the panel shows the vote count.
/// </summary>
public class UI_BossPanel : UIBase, IUIPlayerSettable
{
    [Header("Skip")]
    public GameObject skipGuide;
    public Button skipButton;
    public TextMeshProUGUI voteCountText;
    [Tooltip("투표 후 표시.")]
    public GameObject votedMark;

    /// <summary>
    /// Whether the scene shown may be skipped.
    /// </summary>
    public bool IsSkippable { get; private set; } = true;

    public bool HasVoted { get; private set; }

    private PlayerSpawner spawner;

    public void Connect(GameObject playerObject)
    {
        spawner = playerObject.GetComponent<PlayerSpawner>();
    }

    public void Disconnect()
    {
        spawner = null;
    }

    protected override void Awake()
    {
        base.Awake();
        if (skipButton)
        {
            skipButton.onClick.AddListener(Skip);
        }
    }

    /// <summary>
    /// skippable allows the skip vote; a scene seen for the first time (isFirst) plays whole.
    /// </summary>
    public void Open(bool skippable, bool isFirst)
    {
        Open();
        IsSkippable = skippable && !isFirst;
        UpdateSkipUI();
    }

    public override void OnOpened()
    {
        base.OnOpened();
        HasVoted = false;
        UpdateSkipUI();
    }

    public override void OnClosed()
    {
        base.OnClosed();
        // A plain Open (phase change) may be skipped.
        IsSkippable = true;
        HasVoted = false;
    }

    private void Update()
    {
        if (IsSkippable && !HasVoted && PlayerInputController.Instance && PlayerInputController.Instance.uiInputModule
            && PlayerInputController.Instance.uiInputModule.submit.action.WasPressedThisFrame())
        {
            Skip();
        }

        UpdateVoteCount();
    }

    /// <summary>
    /// Votes to skip the scene (once per scene).
    /// </summary>
    public void Skip()
    {
        if (!IsSkippable || HasVoted || !spawner || !DungeonManager.Instance)
        {
            return;
        }

        HasVoted = true;
        DungeonManager.Instance.SkipVote(spawner);
        UpdateSkipUI();
    }

    private void UpdateSkipUI()
    {
        if (skipGuide)
        {
            skipGuide.SetActive(IsSkippable && !HasVoted);
        }

        if (skipButton)
        {
            skipButton.gameObject.SetActive(IsSkippable);
            skipButton.interactable = !HasVoted;
        }

        if (votedMark)
        {
            votedMark.SetActive(HasVoted);
        }

        UpdateVoteCount();
    }

    private void UpdateVoteCount()
    {
        if (!voteCountText)
        {
            return;
        }

        // The count is shown only in multiplayer, where it tells who is still watching.
        int players = PlayerSpawner.MultiplayerList.Count;
        int votes = DungeonManager.Instance ? DungeonManager.Instance.bossSkipVoteList.Count : 0;
        voteCountText.gameObject.SetActive(IsSkippable && players > 1);
        voteCountText.text = $"{votes}/{players}";
    }
}
