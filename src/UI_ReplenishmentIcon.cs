using UnityEngine;

public class UI_ReplenishmentIcon : MonoBehaviour
{
}
