/// <summary>
/// Gives a cutscene's positions, actors and lights as arrays.
/// </summary>
public interface ICutSceneWithActors
{
    CutScenePosition[] GetPositions();
    CutSceneActor[] GetActors();
    CutSceneLight[] GetLights();
}
