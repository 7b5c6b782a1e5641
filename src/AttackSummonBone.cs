using Mirror;
using UnityEngine;

/// <summary>
/// One of the floating bones of Charm_AttackSummon. It drifts in from where it appeared and then
/// circles its owner; r (1 to 3) is its place in the ring, so the bones keep evenly apart.
/// </summary>
public class AttackSummonBone : NetworkBehaviour
{
    [SyncVar]
    public UnitAvatar parent;

    /// <summary>
    /// Place in the ring, numbered from 1; renumbered by the charm when a bone is used up.
    /// </summary>
    [SyncVar]
    public int r = 1;

    [Header("Orbit")]
    public float orbitRadius = 1.25f;
    public float orbitSpeed = 90f;
    public int ringSize = 3;
    public float followSharpness = 6f;
    public float bobHeight = 0.1f;
    public float bobSpeed = 3f;
    public Vector2 orbitCenterOffset = new Vector2(0f, 0.5f);
    public Transform body;

    private float orbitAngle;
    private float bobTime;

    void Update()
    {
        orbitAngle = Mathf.Repeat(orbitAngle + orbitSpeed * Time.deltaTime, 360f);
        bobTime += Time.deltaTime;

        if (parent)
        {
            float slotAngle = 360f / Mathf.Max(1, ringSize) * (r - 1);
            Vector3 offset = BratavexUtility.GetVector3FromAngle(orbitAngle + slotAngle) * orbitRadius;
            // The ring is flattened like the floor it circles over.
            offset.y *= 0.5f;
            Vector3 target = parent.transform.position + (Vector3)orbitCenterOffset + offset;

            // Moves a share of the way each frame, so a fresh bone glides in to its place.
            float t = 1f - Mathf.Exp(-followSharpness * Time.deltaTime);
            transform.position = Vector3.Lerp(transform.position, target, t);
        }

        if (body)
        {
            Vector3 local = body.localPosition;
            local.y = Mathf.Sin(bobTime * bobSpeed + r) * bobHeight;
            body.localPosition = local;
        }
    }
}
