using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// One reward offered after a boss, floating over the reward spawner for its player. Interacting
/// with it asks the server to give that reward (the spawner checks the owner and the count).
/// </summary>
public class BossRewardBubble : MonoBehaviour
{
    [Serializable]
    public class RewardIcon
    {
        public string rewardName;
        public Sprite sprite;
    }

    public SpriteRenderer iconRenderer;
    public List<RewardIcon> rewardIcons = new List<RewardIcon>();
    public TMP_Text remainingText;
    public Interactable interactable;

    BossRewardSpawner spawner;
    BossRewardSpawner.GeneratedRewardInfo reward;
    bool requested;

    public BossRewardSpawner.GeneratedRewardInfo Reward => reward;
    public int RemainingRewardNumber { get; private set; }

    public void Initialize(BossRewardSpawner spawner, BossRewardSpawner.GeneratedRewardInfo reward, int remainingRewardNumber)
    {
        this.spawner = spawner;
        this.reward = reward;
        RemainingRewardNumber = remainingRewardNumber;
        requested = false;

        if (iconRenderer)
        {
            RewardIcon icon = rewardIcons.Find(x => x != null && string.Equals(x.rewardName, reward.rewardName, StringComparison.OrdinalIgnoreCase));
            iconRenderer.sprite = icon != null ? icon.sprite : null;
        }
        if (remainingText)
        {
            remainingText.text = remainingRewardNumber.ToString();
        }

        if (!interactable)
        {
            interactable = GetComponent<Interactable>();
        }
        if (interactable)
        {
            interactable.OnInteraction -= HandleInteraction;
            interactable.OnInteraction += HandleInteraction;
        }
    }

    private void OnDestroy()
    {
        if (interactable)
        {
            interactable.OnInteraction -= HandleInteraction;
        }
    }

    void HandleInteraction(GameObject actor)
    {
        Select(actor ? actor.GetComponent<PlayerSpawner>() : null);
    }

    /// <summary>
    /// Asks for this reward for the player (the local observer's spawner when none is given).
    /// </summary>
    public void Select(PlayerSpawner player)
    {
        if (requested || !spawner || reward == null) return;

        if (!player && GameCamera.Instance && GameCamera.Instance.Observer)
        {
            player = GameCamera.Instance.Observer.spawner;
        }
        if (!player) return;

        requested = true;
        spawner.CmdSelectRewards(player, transform.position, reward.id);
    }
}
