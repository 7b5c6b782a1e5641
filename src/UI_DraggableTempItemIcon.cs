using UnityEngine;

public class UI_DraggableTempItemIcon : MonoBehaviour
{
}
