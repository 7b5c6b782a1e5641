using UnityEngine;

public class UI_Tab : MonoBehaviour
{
}
