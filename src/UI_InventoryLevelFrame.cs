using UnityEngine;

public class UI_InventoryLevelFrame : MonoBehaviour
{
}
