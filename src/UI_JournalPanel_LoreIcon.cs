using UnityEngine;

public class UI_JournalPanel_LoreIcon : MonoBehaviour
{
}
