/// <summary>
/// Names which save wins a comparison, cloud or local, or None.
/// </summary>
public enum ECloudAndLocalSaveCompare
{
    None = 0,
    Cloud = 1,
    Local = 2,
}
