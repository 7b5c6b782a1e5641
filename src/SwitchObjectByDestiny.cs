/*
 * Shows one of two props depending on a combined destiny-switch condition. Each updateTimer tick
 * re-evaluates the expression and sets truePropObj and falsePropObj to opposite states.
 */
using UnityEngine;

public class SwitchObjectByDestiny : AreaProp
{
    public string targetDestinySwitch = "Switch";
    public GameObject truePropObj;
    public GameObject falsePropObj;

    Timer updateTimer = new Timer(0.5f);

    protected override void Start()
    {
        base.Start();
        updateTimer.SetTimer(9999f);
    }

    /// <summary>
    /// 解析开关表达式，目前支持使用 && 来连接多条件，其中！表示反转开关
    /// </summary>
    bool EvaluateSwitchExpression(string expression)
    {
        // A blank expression counts as false, so the false prop is the one shown.
        if (string.IsNullOrWhiteSpace(expression))
            return false;

        // 分割并逐个判断
        string[] parts = expression.Split(new string[] { "&&" }, System.StringSplitOptions.RemoveEmptyEntries);

        // Example: "A && !B" splits into "A " and " !B", and after trimming the result is true
        // only when switch A is on and switch B is off; keys that are not set read as off.
        foreach (string part in parts)
        {
            string keyName = part.Trim();

            // 检查是否有反转符号 "!"
            bool isInverted = false;
            if (keyName.StartsWith("!"))
            {
                isInverted = true;
                keyName = keyName.Substring(1).Trim();
            }

            // 获取真实值 
            bool rawValue = SwitchManager.GetDestinySwitch(keyName, false);

            // 判断条件
            bool result = isInverted ? !rawValue : rawValue;

            // 短路逻辑，只要有一个条件不满足，直接返回假，否则返回真
            if (!result)
                return false;
        }

        return true;
    }

    void Update()
    {
        if (updateTimer.Update(Time.deltaTime))
        {
            bool value = EvaluateSwitchExpression(targetDestinySwitch);
            if (truePropObj)
                truePropObj.SetActive(value);
            if (falsePropObj)
                falsePropObj.SetActive(!value);
        }
    }
}
