using UnityEngine;

/// <summary>
/// Each player has an instance, and only the owner sees it, collides with it or gets the minimap
/// icon. PropSpawnerEachPlayer hands it its player's random id.
/// </summary>
public class TabletMix_Personal : TabletMix, IRandomID
{
    public int RandomID { get; private set; }

    public void SetRandomID(int id)
    {
        RandomID = id;
    }

    public override void OnStartClient()
    {
        base.OnStartClient();

        if (!isOwned)
        {
            interactable.enabled = false;
            if (topdownActor.bodyWrapper)
                topdownActor.bodyWrapper.gameObject.SetActive(false);
            if (topdownActor.Shadow)
                topdownActor.Shadow.gameObject.SetActive(false);
            if (col)
                col.enabled = false;
        }
    }

    /// <summary>
    /// Turns parts back on in case OnStartClient switched them off before authority arrived.
    /// </summary>
    public override void OnStartAuthority()
    {
        base.OnStartAuthority();

        interactable.enabled = true;
        if (topdownActor.bodyWrapper)
            topdownActor.bodyWrapper.gameObject.SetActive(true);
        if (topdownActor.Shadow)
            topdownActor.Shadow.gameObject.SetActive(true);
        if (col)
            col.enabled = true;

        AddMinimapIcon();
    }
}
