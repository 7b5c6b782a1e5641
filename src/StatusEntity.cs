using UnityEngine;

/// <summary>
/// The definition of one status (stat change) such as "MAX_MP": its name, how its value is shown
/// (value / divideForDisplay followed by symbol, so 150 with 100 and "%" shows "1.5%") and the
/// custom stat it changes on a unit (empty means the status id itself). StatusDatabase creates
/// StatusInstance values from it.
/// </summary>
[CreateAssetMenu(fileName = "StatusEntity", menuName = "Bratavex/StatusEntity")]
public class StatusEntity : ScriptableObject
{
    public string id = "";
    public LocalizedString aName = new LocalizedString();
    public string symbol = "";
    public int divideForDisplay = 1;
    public string customStat = "";

    public string CustomStat => string.IsNullOrEmpty(customStat) ? id : customStat;
}
