/*
 * Shows the connected unit's money and hides the whole group whenever the amount is zero or less.
 * Connect subscribes and pushes the current value at once; Disconnect unsubscribes and pushes -1
 * so the indicator hides.
 */
using TMPro;
using UnityEngine;

public class UI_MoneyIndicator : UIBase, IUIPlayerSettable
{
    public TextMeshProUGUI valueText;
    private UnitAvatar unitAvatar;
    private CanvasGroup canvasGroup;

    /// <summary>
    /// The CanvasGroup is fetched from this object, so it must be on the same GameObject.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();
        this.canvasGroup = this.GetComponent<CanvasGroup>();
    }

    public void Connect(GameObject playerObject)
    {
        unitAvatar = playerObject.GetComponent<UnitAvatar>();
        unitAvatar.OnMoneyChanged += OnMoneyChanged;
        OnMoneyChanged(unitAvatar.Money);
    }

    public void Disconnect()
    {
        unitAvatar.OnMoneyChanged -= OnMoneyChanged;
        unitAvatar = null;
        OnMoneyChanged(-1);
    }

    private void OnMoneyChanged(int money)
    {
        if(money <= 0)
        {
            canvasGroup.alpha = 0;
        }
        else
        {
            canvasGroup.alpha = 1;
        }
        valueText.text = money.ToString();
    }
}
