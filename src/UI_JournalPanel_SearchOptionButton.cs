using UnityEngine;

public class UI_JournalPanel_SearchOptionButton : MonoBehaviour
{
}
