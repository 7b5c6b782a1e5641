/// <summary>
/// UI element contract: root assignment, open and close, and state queries.
/// </summary>
public interface IUIBase
{
    void SetRoot(UIRoot parent);
    void Open();
    void Close();
    bool IsOpened { get; }
    bool CanBeSearchedByTypeHash { get; }
}
