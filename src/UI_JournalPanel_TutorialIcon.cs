using UnityEngine;

public class UI_JournalPanel_TutorialIcon : MonoBehaviour
{
}
