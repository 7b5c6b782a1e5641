using UnityEngine;

public class UI_CharmTierDisplay : MonoBehaviour
{
}
