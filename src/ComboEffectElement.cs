/// <summary>
/// One line of a combo effect's description: the combo count it needs and the effect text.
/// </summary>
public class ComboEffectElement
{
    public int comboCount;
    public string effectName;
}
