using UnityEngine;

public class UI_EXPButton : MonoBehaviour
{
}
