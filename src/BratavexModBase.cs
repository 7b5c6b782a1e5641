/// <summary>
/// Base class for add-ons: LoadMod stores the metadata and then calls the OnModLoaded hook, while
/// UnloadMod only calls OnModUnloaded.
/// </summary>
public class BratavexModBase
{
    public struct Metadata { public string modName; public string modVersion; public string modAuthor; }

    public Metadata metadata;

    public void LoadMod(Metadata metadata)
    {
        this.metadata = metadata;
        OnModLoaded();
    }

    protected virtual void OnModLoaded() { }

    public void UnloadMod() { OnModUnloaded(); }

    protected virtual void OnModUnloaded() { }
}
