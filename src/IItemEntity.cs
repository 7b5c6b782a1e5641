/// <summary>
/// Item entity that exposes its entity id.
/// </summary>
public interface IItemEntity
{
    int IEntityID { get; }
}
