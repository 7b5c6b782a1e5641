/// <summary>
/// Picks a cutscene side; the values -1 and 1 work as a horizontal sign.
/// </summary>
public enum CutSceneDirection
{
    Left = -1,
    Right = 1,
}
