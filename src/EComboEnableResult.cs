/// <summary>
/// Reports whether enabling a combo turned on a new effect.
/// </summary>
public enum EComboEnableResult
{
    None = 0,
    Changed_NewEffectEnabled = 1,
}
