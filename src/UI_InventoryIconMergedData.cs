using UnityEngine;

public class UI_InventoryIconMergedData : MonoBehaviour
{
}
