/*
 * On each open, fills the panel with the current hard-mode point total and one bulleted line per
 * hard-mode shard level, using the shard's description for that level; shard keys that
 * HardModeDatebase cannot find are skipped.
 */
using System.Text;
using TMPro;
using UnityEngine;

public class UI_HardModeInfoPanel : UIBase
{
    public TextMeshProUGUI hardModeStageText;
    public TextMeshProUGUI hardModeEffectText;

    public override void OnOpened()
    {
        hardModeStageText.text = DungeonManager.Instance.CalculateCurrentHardModePoints().ToString();

        StringBuilder sb = new StringBuilder();
        foreach(var pair in DungeonManager.Instance.hardModeShardLevels)
        {
            var shard = HardModeDatebase.Find(pair.Key);

            if(shard != null)
            {
                sb.AppendLine("- " + KeywordDatabase.Convert(shard.GetConvertedDescription(pair.Value)));
            }
        }
        hardModeEffectText.text = sb.ToString();
    }
}
