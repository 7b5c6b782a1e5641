using UnityEngine;

public class UI_JournalContent_Weapon : MonoBehaviour
{
}
