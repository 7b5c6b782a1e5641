/// <summary>
/// Item instance that exposes its unique id.
/// </summary>
public interface IItemInstance
{
    int IUID { get; }
}
