/// <summary>
/// Floor prop that receives its floor generator on the server.
/// </summary>
public interface IFloorProp
{
    void SetFloorGeneratorServer(FloorGenerator floorGenerator);
}
