// Stand-in for Mirror: NetworkTransformReliable. In one process the host moves the real Transform; remote
// observers get position, rotation and scale in the component's state.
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

        protected virtual void Awake()
        {
            if (target == null)
            {
                target = transform;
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
