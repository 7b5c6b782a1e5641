using UnityEngine;

/// <summary>
/// Added to a summoned unit so it does not live forever: after decayWaitTimer runs out the unit
/// loses decayHp over decayDuration seconds as system damage (no numbers, no reaction), which
/// kills it when decayHp is at least its HP. Runs on the server only.
/// </summary>
public class UnitAddon_TimedHPDecay : MonoBehaviour
{
    [Header("Decay")]
    public Timer decayWaitTimer = new Timer(10f, false, false);
    public float decayHp = 100f;
    public float decayDuration = 5f;

    private UnitAvatar avatar;
    private float decayedHp;
    // Decay not yet applied: a positive hit always deals at least 1, so it goes out in whole points.
    private float pendingHp;

    private void Awake()
    {
        avatar = GetComponent<UnitAvatar>();
    }

    private void Update()
    {
        if (!avatar || !avatar.isServer || avatar.IsDead)
        {
            return;
        }

        if (!decayWaitTimer.Update(Time.deltaTime))
        {
            return;
        }

        if (decayedHp >= decayHp)
        {
            return;
        }

        float amount = decayDuration > 0f ? decayHp * Time.deltaTime / decayDuration : decayHp;
        amount = Mathf.Min(amount, decayHp - decayedHp);
        decayedHp += amount;
        pendingHp += amount;

        if (pendingHp >= 1f || decayedHp >= decayHp)
        {
            float whole = decayedHp >= decayHp ? Mathf.Ceil(pendingHp) : Mathf.Floor(pendingHp);
            pendingHp -= whole;
            avatar.LocalApplySystemDamage(whole);
        }
    }
}
