using System.Collections.Generic;
using Mirror;
using UnityEngine;

public partial class Unit_BirdDemon : UnitAvatar, IHardPatternUnit
{
    /// <summary>
    /// Keeps tornadoFeatherFxAngleList one entry per tornado point, so the feather loop in Update
    /// can index both lists with the same i. A new point starts its feathers at a random angle.
    /// </summary>
    private void OnTornadoFeatherPointChanged(SyncList<Vector2>.Operation op, int index, Vector2 oldItem, Vector2 newItem)
    {
        SyncTornadoFeatherAngles(tornadoFeatherFxAngleList, op, index);
    }

    private void OnTornadoFeatherPointChanged_Hard(SyncList<Vector2>.Operation op, int index, Vector2 oldItem, Vector2 newItem)
    {
        SyncTornadoFeatherAngles(tornadoFeatherFxAngleList_Hard, op, index);
    }

    private static void SyncTornadoFeatherAngles(List<float> angles, SyncList<Vector2>.Operation op, int index)
    {
        switch (op)
        {
            case SyncList<Vector2>.Operation.OP_ADD:
                angles.Add(Random.Range(0f, 360f));
                break;

            case SyncList<Vector2>.Operation.OP_INSERT:
                angles.Insert(Mathf.Clamp(index, 0, angles.Count), Random.Range(0f, 360f));
                break;

            case SyncList<Vector2>.Operation.OP_REMOVEAT:
                if (index >= 0 && index < angles.Count)
                {
                    angles.RemoveAt(index);
                }
                break;

            case SyncList<Vector2>.Operation.OP_CLEAR:
                angles.Clear();
                break;

            case SyncList<Vector2>.Operation.OP_SET:
                // A moved point keeps its feathers' angle.
                while (angles.Count <= index)
                {
                    angles.Add(Random.Range(0f, 360f));
                }
                break;
        }
    }
}
