using UnityEngine;

public class UI_SimpleTextBox : MonoBehaviour
{
}
