using UnityEngine;

public class UI_TabButton : MonoBehaviour
{
}
