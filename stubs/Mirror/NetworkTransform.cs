// Stand-in for Mirror: NetworkTransformReliable. The host moves the real Transform; remote observers get position,
// rotation and scale in the component's state whenever it moved (the owner sends its own when it syncs client to
// server).
using UnityEngine;

namespace Mirror
{
    public abstract class NetworkTransformBase : NetworkBehaviour
    {
        /// <summary>The Transform to sync; this object's own when unset.</summary>
        public Transform target;

        public bool syncPosition = true;
        public bool syncRotation = true;
        public bool syncScale;

        [System.NonSerialized]
        Vector3 lastPosition;

        [System.NonSerialized]
        Quaternion lastRotation;

        [System.NonSerialized]
        Vector3 lastScale;

        protected virtual void Awake()
        {
            if (target == null)
            {
                target = transform;
            }
        }

        /// <summary>The side that sends this transform (the server, or the owner syncing client to server) marks it
        /// changed when it moved, so the network loop sends it at the end of the frame.</summary>
        protected virtual void LateUpdate()
        {
            if (!isServer && !(isClient && authority))
            {
                return;
            }
            Transform t = target != null ? target : transform;
            if (t.localPosition != lastPosition || t.localRotation != lastRotation || t.localScale != lastScale)
            {
                lastPosition = t.localPosition;
                lastRotation = t.localRotation;
                lastScale = t.localScale;
                SetSyncVarDirtyBit(1UL);
            }
        }

        public override void OnSerialize(NetworkWriter writer, bool initialState)
        {
            Transform t = target != null ? target : transform;
            if (syncPosition)
            {
                writer.WriteVector3(t.localPosition);
            }
            if (syncRotation)
            {
                writer.WriteQuaternion(t.localRotation);
            }
            if (syncScale)
            {
                writer.WriteVector3(t.localScale);
            }
        }

        public override void OnDeserialize(NetworkReader reader, bool initialState)
        {
            Transform t = target != null ? target : transform;
            Vector3 position = syncPosition ? reader.ReadVector3() : t.localPosition;
            Quaternion rotation = syncRotation ? reader.ReadQuaternion() : t.localRotation;
            Vector3 scale = syncScale ? reader.ReadVector3() : t.localScale;
            // the side with authority keeps its own values
            if (!authority)
            {
                t.localPosition = position;
                t.localRotation = rotation;
                t.localScale = scale;
            }
        }
    }

    public class NetworkTransformReliable : NetworkTransformBase
    {
    }
}
