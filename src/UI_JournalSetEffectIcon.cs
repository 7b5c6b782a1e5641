using UnityEngine;

public class UI_JournalSetEffectIcon : MonoBehaviour
{
}
