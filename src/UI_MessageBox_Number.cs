/*
 * A number-picker dialog whose value stays within minValue and maxValue. It can be changed with
 * +/- buttons or by typing. Open sets the range, the starting value and the callbacks. Yes and no
 * each pass currentValue to their callback and close.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UI_MessageBox_Number : UI_MessageBox
{
    public TextMeshProUGUI text;
    public Button yesButton;
    public Button noButton;
    public TMP_InputField input;
    public int currentValue;
    public int minValue;
    public int maxValue = 100;

    event System.Action<int> YesAction;
    event System.Action<int> NoAction;

    protected override void Awake()
    {
        base.Awake();
        yesButton.onClick.AddListener(ClickYes);
        noButton.onClick.AddListener(ClickNo);
        input.onValueChanged.AddListener(OnValueChanged);

        SteamDeckKeyboard.Bind(input, SteamDeckKeyboard.Mode.Numeric);
    }

    /// <summary>
    /// Removes the listeners added in Awake.
    /// </summary>
    private void OnDestroy()
    {
        yesButton.onClick.RemoveListener(ClickYes);
        noButton.onClick.RemoveListener(ClickNo);
        input.onValueChanged.RemoveListener(OnValueChanged);
    }

    public override void OnClosed()
    {
        base.OnClosed();
        YesAction = null;
        NoAction = null;
    }

    public void Open(string message, System.Action<int> yes, System.Action<int> no, int defaultValue, int minValue, int maxValue)
    {
        Open();
        currentValue = defaultValue;
        this.minValue = minValue;
        this.maxValue = maxValue;
        text.text = message;
        // Setting the text fires OnValueChanged, which parses the value back and clamps it to the
        // new range.
        input.text = currentValue.ToString();
        YesAction = yes;
        NoAction = no;
    }

    private void ClickYes()
    {
        YesAction?.Invoke(currentValue);
        Close();
    }

    private void ClickNo()
    {
        NoAction?.Invoke(currentValue);
        Close();
    }

    //+ 버튼 누름
    public void AddValue()
    {
        // Stops at maxValue; pressing + at 100 with max 100 keeps 100.
        currentValue = Mathf.Min(maxValue, currentValue+1);
        input.text = currentValue.ToString();
    }
    //- 버튼 누름
    public void SubValue()
    {
        currentValue = Mathf.Max(minValue, currentValue-1);
        input.text = currentValue.ToString();
    }

    //텍스트 인식쪽에서 입력받을때
    private void OnValueChanged(string arg0)
    {
        int value;
        if(int.TryParse(arg0, out value))
        {
            // Text that does not parse leaves currentValue unchanged. Only values above maxValue
            // are written back into the field. With a range of 1 to 100, typing 250 shows 100,
            // while typing 0 keeps "0" displayed and currentValue becomes 1.
            currentValue = Mathf.Clamp(value, minValue, maxValue);
            if (value > maxValue)
                input.text = currentValue.ToString();
        }
    }
}
