using UnityEngine;

public class UI_RenameButton : MonoBehaviour
{
}
