/// <summary>
/// Channeling state: cancelled, still channeling, or finished with success.
/// </summary>
public enum EChannelingType
{
    Cancel = 0,
    Channeling = 1,
    Success = 2,
}
