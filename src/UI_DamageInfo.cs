/*
 * A pooled world-space damage readout that fades in, stays for the timer's 5 seconds, then fades
 * out and despawns. OnSpawn zeroes the values and restarts the timer. Callers refresh the numbers
 * with SetDamageInfo. ResetTimer keeps the panel alive and ForcedEnd starts the fade-out at once.
 */
using System.Collections.Generic;
using UnityEngine;

public class UI_DamageInfo : UI_ObjectPoolable
{
    public CanvasGroup damageInfoGroup;
    public TMPro.TextMeshProUGUI damageText;
    public TMPro.TextMeshProUGUI damage_BestText;
    public TMPro.TextMeshProUGUI dpsText;
    public TMPro.TextMeshProUGUI dps_BestText;
    public TMPro.TextMeshProUGUI totalDamageText;
    public List<GameObject> bestInfos = new List<GameObject>();

    public Timer despawnTimer = new Timer(5.0f, false, false);

    private void Update()
    {
        // While the timer runs, alpha rises toward 1 at 1 per second. Once the timer reports done,
        // alpha falls at the same rate, so a full panel takes about a second to vanish before
        // Despawn.
        if (despawnTimer.Update(Time.deltaTime))
        {
            if (damageInfoGroup.alpha > 0)
            {
                damageInfoGroup.alpha = Mathf.MoveTowards(damageInfoGroup.alpha, 0, Time.deltaTime);

                if (damageInfoGroup.alpha <= Mathf.Epsilon)
                {
                    Despawn();
                }
            }
        }
        else
        {
            if (damageInfoGroup.alpha < 1)
            {
                damageInfoGroup.alpha = Mathf.MoveTowards(damageInfoGroup.alpha, 1, Time.deltaTime);
            }
        }
    }

    public override EUIObjectPoolingParent GetParent()
    {
        return EUIObjectPoolingParent.World;
    }

    public override void OnDespawn()
    {
    }

    public override void OnSpawn()
    {
        SetDamageInfo(0, 0, 0, 0, 0);
        ResetTimer();
    }

    public void SetDamageInfo(int damage, int bestDamage, float dps, float bestDps, int totalDamage)
    {
        damageText.text = damage.ToString();
        damage_BestText.text = bestDamage.ToString();

        // The "0.#" format keeps at most one decimal: 12.34 shows "12.3" and 12.0 shows "12".
        dpsText.text = dps.ToString("0.#");
        dps_BestText.text = bestDps.ToString("0.#");

        totalDamageText.text = totalDamage.ToString();


        // The best-value objects are shown only when bestDamage is positive, so a fresh spawn with
        // zeros hides them.
        if (bestDamage > 0)
        {
            foreach (var bestInfo in bestInfos)
            {
                bestInfo.SetActive(true);
            }
        }
        else
        {
            foreach (var bestInfo in bestInfos)
            {
                bestInfo.SetActive(false);
            }
        }
    }

    public void ResetTimer()
    {
        despawnTimer.Ratio = 0;
    }

    public void ForcedEnd()
    {
        despawnTimer.Ratio = 1;
    }
}
