using UnityEngine;

public class UI_Map : MonoBehaviour
{
}
