/*
 * Offers a rejoin-or-cancel choice for a stored previous session, and ignores presses for a short
 * cooldown after each open and while a rejoin is already in progress. Rejoin hands off to
 * SteamInvitation and closes the panel once an attempt has started. A failure shows a message box,
 * and confirming it reopens this panel if a session is still stored. Cancel first shows a warning
 * with the pending sapphire amount, and only on confirmation grants the sapphire and drops the
 * stored session.
 */
using HeathenEngineering.SteamworksIntegration;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UI_MultiplayerRejoinPanel : UIBase
{
    public LocalizedString rejoinFailedMessageString = new LocalizedString("UI_Multiplayer_RejoinFailed");
    public LocalizedString cancelRejoinWarningString = new LocalizedString("UI_Multiplayer_CancelRejoinWarning");

    [Tooltip("패널이 열린 직후 이 시간(초) 동안은 버튼 입력을 무시한다. 실수 클릭 방지.")]
    public float openInputCooldown = 1.0f;

    /// <summary>
    /// Unscaled time at which input unlocks. It is set on each open, so the cooldown holds even
    /// when game time is paused or slowed.
    /// </summary>
    private float inputEnabledAt = 0f;

    private bool InputLocked => Time.unscaledTime < inputEnabledAt;

    protected override void Awake()
    {
        base.Awake();
    }

    public override void OnOpened()
    {
        base.OnOpened();
        // Example: if the panel opens at unscaled time 10.0 with the default 1.0 cooldown, presses
        // before 11.0 are ignored.
        inputEnabledAt = Time.unscaledTime + openInputCooldown;
    }

    public void Rejoin()
    {
        if (InputLocked || SteamInvitation.IsRejoinInProgress)
        {
            return;
        }

        if (!NetworkServer.active)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open("You cannot rejoin in non-server mode.", 3f);
            return;
        }

        // Two failure paths exist. The callback receives a reason and offers to reopen this panel,
        // while a false return below shows the same message without reopening.
        bool success = SteamInvitation.TryRejoinLastSession(reason =>
        {
            Debug.LogWarning($"Rejoin failed: {reason}");
            UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenYes(rejoinFailedMessageString.ToString(), () =>
            {
                // Reopens only while a stored session remains, since another rejoin attempt needs
                // one.
                if (SteamInvitation.HasLastSession)
                {
                    Open();
                }
            });
        });

        if (!success)
        {
            UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenYes(rejoinFailedMessageString.ToString(), null);
            return;
        }

        Close();
    }

    public void Cancel()
    {
        if (InputLocked)
        {
            return;
        }

        int pendingSapphire = PlayerLocalDataStorage.GetPendingDisconnectSapphire();
        // The VALUE keyword in the localized warning is replaced with the pending sapphire count.
        string cancelWarning = Loc.Convert(cancelRejoinWarningString.ToString(), "VALUE", pendingSapphire.ToString(), true);
        UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenYesNo(cancelWarning, ConfirmCancel);
    }

    private void ConfirmCancel()
    {
        // 사파이어 복구 후 저장된 세션 폐기.
        PlayerLocalDataStorage.GrantPendingDisconnectSapphire();
        SteamInvitation.ClearLastSession();
        Close();
    }
}
