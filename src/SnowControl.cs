/// <summary>
/// Snow weather around the camera: its particle systems play while active, with the objects that
/// go with it (overlay, sound); it works as RainControl does.
/// </summary>
public class SnowControl : RainControl
{
}
