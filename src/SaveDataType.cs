/// <summary>
/// Which save data is meant: the current save or the current run.
/// </summary>
public enum SaveDataType
{
    Current = 0,
    CurrentRun = 1,
}
