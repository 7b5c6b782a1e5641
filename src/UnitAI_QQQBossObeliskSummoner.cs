using UnityEngine;

/// <summary>
/// The obelisk summoner stands where the QQQ boss put it and, once its first delay has passed,
/// installs an obelisk near a player every interval while it has room for one.
/// </summary>
public class UnitAI_QQQBossObeliskSummoner : UnitAI_NewBasic
{
    /// <summary>
    /// Waited once before the first install; the boss staggers it per summoner.
    /// </summary>
    public Timer firstInstallAttackDelayTimer = new Timer(2f);
    public Timer installAttackIntervalTimer = new Timer(7f);

    private Unit_QQQBossObeliskSummoner summoner;
    private bool firstInstallDone;

    protected override void Awake()
    {
        base.Awake();
        summoner = GetComponent<Unit_QQQBossObeliskSummoner>();
    }

    protected override void OnAIUpdate_FoundEnemy()
    {
        base.OnAIUpdate_FoundEnemy();

        // The summoner does not walk.
        Avatar.Stop();

        if (!summoner)
        {
            return;
        }

        if (!firstInstallDone)
        {
            if (!firstInstallAttackDelayTimer.Update(Time.deltaTime))
            {
                return;
            }

            firstInstallDone = true;
            // The first install comes right after the delay.
            installAttackIntervalTimer.Ratio = 1f;
        }

        // The interval only runs while an obelisk can be placed, so a freed slot is refilled a
        // full interval later.
        if (!summoner.CanDoSummonerWork)
        {
            return;
        }

        if (installAttackIntervalTimer.Update(Time.deltaTime))
        {
            summoner.DoSummonerWork();
        }
    }
}
