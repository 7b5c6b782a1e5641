/*
 * Whenever the Timer built with 0.2 reports true, spawns testFxPrefab from the HUD FX pool and
 * moves it to a random anchored offset within 100 units.
 */
using UnityEngine;
using UnityEngine.UI;

public class UI_HudFxExample : UIBase
{
    Timer testFxTimer = new Timer(0.2f);
    public GameObject testFxPrefab;

    void Update()
    {
        if (testFxTimer.Update(Time.deltaTime))
        {
            if (testFxPrefab)
            {
                UIHudFx fx = UIManager.Pool_FX_HUD.Spawn(testFxPrefab, this.transform.position, null);
                fx.rectTransform.anchoredPosition = Random.insideUnitCircle * 100;
            }
        }
    }
}
