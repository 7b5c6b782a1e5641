using UnityEngine;

public class UI_DimensionVaultItemIcon : MonoBehaviour
{
}
