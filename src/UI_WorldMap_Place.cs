using UnityEngine;

public class UI_WorldMap_Place : MonoBehaviour
{
}
