using Mirror;
using UnityEngine;

/// <summary>
/// A dagger the panther rogue keeps in the air before its stay throws: the daggers spread out
/// around the rogue, evenly spaced from the direction back to it, and circle it until the throws
/// use them up.
/// </summary>
public class PantherRogueDagger : NetworkBehaviour
{
    public float radius = 1.25f;
    public float spreadTime = 0.25f;
    public float spinSpeed = 180f;
    public float height = 0.75f;
    public Transform body;

    [SyncVar]
    private GameObject ownerObject;

    [SyncVar]
    private float angleStep;

    [SyncVar]
    private int index;

    [SyncVar]
    private float baseAngle;

    private float elapsed;

    /// <summary>
    /// Server only. The dagger sits at baseAngle + angleStep * index around the owner; a negative
    /// step (the rogue facing left) lays them out and spins them the other way.
    /// </summary>
    public void Initialize(Transform owner, float angleStep, int index, float baseAngle)
    {
        ownerObject = owner ? owner.gameObject : null;
        this.angleStep = angleStep;
        this.index = index;
        this.baseAngle = baseAngle;
        elapsed = 0f;
    }

    void Update()
    {
        if (!ownerObject)
        {
            return;
        }

        elapsed += Time.deltaTime;

        float spin = spinSpeed * elapsed * (angleStep < 0f ? -1f : 1f);
        float angle = baseAngle + angleStep * index + spin;
        // Spreads out from the rogue over spreadTime, then keeps its distance.
        float distance = radius * (spreadTime > 0f ? Mathf.Clamp01(elapsed / spreadTime) : 1f);

        Vector3 offset = BratavexUtility.GetVector3FromAngle(angle) * distance;
        offset.y *= 0.5f;
        transform.position = ownerObject.transform.position + offset;

        if (body)
        {
            body.localPosition = new Vector3(0f, height, 0f);
            // The blade points away from the rogue.
            body.localEulerAngles = new Vector3(0f, 0f, angle);
        }
    }
}
