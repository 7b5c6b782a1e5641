using TMPro;
using UnityEngine;

/// <summary>
/// The money a trade just brought in, shown over the shop panel: it rises and fades out, then
/// destroys itself.
/// </summary>
public class UI_ShopPanelTradeMoneyFx : MonoBehaviour
{
    public TextMeshProUGUI moneyText;
    public CanvasGroup canvasGroup;
    public float lifeTime = 1.2f;
    public float riseSpeed = 20f;

    public int Money { get; private set; }

    private float timer;

    public void SetMoney(int money)
    {
        Money = money;
        timer = 0f;
        if (moneyText)
        {
            moneyText.text = money >= 0 ? $"+{money}" : money.ToString();
        }
    }

    private void Update()
    {
        // Unscaled, as the shop may run while the game is paused.
        timer += Time.unscaledDeltaTime;
        transform.localPosition += Vector3.up * (riseSpeed * Time.unscaledDeltaTime);
        if (canvasGroup)
        {
            canvasGroup.alpha = Mathf.Clamp01(1f - timer / lifeTime);
        }

        if (timer >= lifeTime)
        {
            Destroy(gameObject);
        }
    }
}
