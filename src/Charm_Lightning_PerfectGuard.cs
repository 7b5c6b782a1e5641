/*
 * Rewards a perfect guard with dark clouds. While enabled, it listens to the avatar's
 * OnGuardSucceeded event and ignores ordinary guards. A perfect guard starts a coroutine that
 * shows one lightning stone effect per cloud on the clients, then adds all the clouds at once to
 * the enabled DARKCLOUD combo effect.
 */
using System;
using System.Collections;
using Mirror;
using UnityEngine;

public class Charm_Lightning_PerfectGuard : Charm_Basic
{
    public int[] cloudByLevel = new int[] { 1, 2, 3, 4 };
    public GameObject lightningStoneFxPrefab;

    public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
    {
        string text;
        if (!showAllLevel)
        {
            text = cloudByLevel.SafeRandomAccess(LevelToIdx(level)).ToString();
        }
        else
        {
            text = cloudByLevel.SafeRandomAccess(0).ToString() + "→" + cloudByLevel.SafeRandomAccess(maxLevel).ToString();
        }
        return new Loc.KeywordValue[1]
        {
            new Loc.KeywordValue("CLOUD", text, Charm_Basic.GetPositiveColor(virtualLevelOffset))
        };
    }

    protected override void OnEnabledEffect()
    {
        base.OnEnabledEffect();
        NetworkAvatar.OnGuardSucceeded += new Action<DamageInstance, bool>(OnPerfectGuardSucceeded);
    }

    protected override void OnDisabledEffect()
    {
        base.OnDisabledEffect();
        NetworkAvatar.OnGuardSucceeded -= new Action<DamageInstance, bool>(OnPerfectGuardSucceeded);
    }

    void OnPerfectGuardSucceeded(DamageInstance damage, bool perfectGuard)
    {
        if (!perfectGuard)
        {
            return;
        }

        Debug.Log("퍼펙트 가드 먹구름");
        StartCoroutine(AddCloudCoroutine(NetworkAvatar, cloudByLevel.SafeRandomAccess(CurrentLevelToIdx())));

    }

    IEnumerator AddCloudCoroutine(UnitAvatar avatar, int value)
    {
        // The start position is captured once. All stones scatter around where the guard happened,
        // even if the avatar moves during the coroutine.
        var startPos = avatar.transform.position;

        for (int i = 0; i < value; i++)
        {
            int retryCount = 100;
            Vector3 targetPos = startPos;
            // Tries up to 100 random points 1.5 to 2.5 units from the start. It keeps the first
            // point whose 0.25-radius circle touches nothing on the blocking layer mask.
            for (; retryCount > 0; retryCount--)
            {
                targetPos = startPos + (Vector3)UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(1.5f, 2.5f);
                if (Physics2D.OverlapCircle(targetPos, 0.25f, CombatManager.BlockCharacterLayerMask) == null)
                {
                    break;
                }
            }

            // The counter reaches zero only when every try was blocked. The stone is then placed
            // within 0.25 units of the start instead.
            if (retryCount <= 0)
            {
                targetPos = startPos + (Vector3)UnityEngine.Random.insideUnitCircle * 0.25f;
            }

            // Only the effect is sent to clients; the clouds are added once every stone has shown.
            RpcCreateStoneFx(targetPos);
            yield return new WaitForSeconds(UnityEngine.Random.Range(0f, 0.2f));
        }

        // At level index 2, three stones appear with up to 0.2 seconds between them. After this
        // pause, three clouds are added in one AddCloud call.
        yield return new WaitForSeconds(0.6f);

        var darkCloud = avatar.Inventory.FindComboEffect("DARKCLOUD");
        if (!(darkCloud == null) && darkCloud.isEnabled && darkCloud is ComboEffect_DarkCloud darkCloudEffect)
        {
            darkCloudEffect.AddCloud(value);
        }
    }

    [ClientRpc]
    public void RpcCreateStoneFx(Vector3 pos)
    {
        SpriteFx.Pool.Spawn(lightningStoneFxPrefab, pos);
    }
}
