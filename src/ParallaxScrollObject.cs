/*
 * Snaps this object each frame to a grid cell derived from the game camera's position and sets its
 * z to 0.
 */
using System.Buffers;
using UnityEngine;

public class ParallaxScrollObject : MonoBehaviour
{
    public Vector2 grid = new Vector2(20, 11.25f);
    public Vector2 offset = new Vector2(10, 5.625f);
    void LateUpdate()
    {
        if (!GameCamera.Instance)
        {
            return;
        }


        Vector3 pos = GameCamera.Instance.transform.position;
        // C# % keeps the sign of the dividend: x 25 with grid 20 snaps to 20, while -25 gives -20,
        // and the offset of 10 then moves it to -30.
        if (pos.x < 0)
        {
            pos.x -= (pos.x % grid.x);
            pos.x -= offset.x;

        }
        else
        {
            pos.x -= (pos.x % grid.x);
        }
        if (pos.y < 0)
        {
            pos.y -= (pos.y % grid.y);
            pos.y -= offset.y;
        }
        else
        {
            pos.y -= (pos.y % grid.y);
        }
        pos.z = 0;
        transform.position = pos;
    }
}
