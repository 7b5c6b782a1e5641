using UnityEngine;

/// <summary>
/// The sprites of a bullet, faded on clients by the multiplayer effect options when the shot
/// belongs to a player (PartyMemberFX for party members' shots, MyFX for one's own).
/// </summary>
public class BulletRenderer : MonoBehaviour
{
    // Sprites to fade; when empty, every sprite under the bullet is faded.
    public SpriteRenderer[] renderers = new SpriteRenderer[0];

    /// <param name="ownerIndex">0 for a party member's shot, 1 for the local player's own.</param>
    public void SetTransparentOnMultiplayer(int ownerIndex)
    {
        if (!OptionsBinding.Instance)
        {
            return;
        }

        int fxLevel = 0;
        if (ownerIndex == 0)
        {
            fxLevel = OptionsBinding.Instance.Options.GetInt("PartyMemberFX", 1);
        }
        else if (ownerIndex == 1)
        {
            fxLevel = OptionsBinding.Instance.Options.GetInt("MyFX", 0);
        }

        float alpha;
        switch (fxLevel)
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
                return;
        }

        var targets = renderers.Length > 0 ? renderers : GetComponentsInChildren<SpriteRenderer>(true);
        foreach (var spriteRenderer in targets)
        {
            if (!spriteRenderer)
            {
                continue;
            }
            Color color = spriteRenderer.color;
            color.a = alpha;
            spriteRenderer.color = color;
        }
    }
}
