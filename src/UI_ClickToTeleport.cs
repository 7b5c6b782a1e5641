/*
 * Teleports the observed player to a stored TeleportPoint behind a screen fade. The checks for
 * alive, not in battle, able to move, not blocked by input and fast move allowed run before the
 * fade and again in the fade callback, because the avatar's state can change while the screen
 * fades.
 */
using UnityEngine;

public class UI_ClickToTeleport : MonoBehaviour
{
    private TeleportPoint point;
    public void SetPosition(TeleportPoint point)
    {
        this.point = point;
    }

    public void Teleport()
    {
        Debug.Log("Request Teleport");
        if (point == null)
            return;

        // Clicks are ignored during an active fade, so fades do not stack.
        if (ScreenFader.Instance.IsFading)
            return;

        PlayerAvatar avatar = GameCamera.Instance.Observer.GetComponent<PlayerAvatar>();
        if (avatar && !avatar.IsDead && !avatar.IsInBattle)
        {
            if (!avatar.CanMove || avatar.blockMoveByInput > 0 || avatar.CanFastMove.IsFalse())
                return;

            ScreenFader.Instance.FadeOut(ScreenFader.ScreenType.NextFloor, () =>
            {
                if (avatar && !avatar.IsDead && !avatar.IsInBattle)
                {
                    if (!avatar.CanMove || avatar.blockMoveByInput > 0 || avatar.CanFastMove.IsFalse())
                        return;

                    avatar.ReqSetPosition(point.GetTeleportTargetPosition());
                    // The camera is snapped to the avatar's transform position right after the
                    // position request.
                    GameCamera.Instance.targetTracker.SetCameraPosition(avatar.transform.position);
                }
            });
        }
    }
}
