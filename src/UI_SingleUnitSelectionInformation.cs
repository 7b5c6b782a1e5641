using UnityEngine;

public class UI_SingleUnitSelectionInformation : MonoBehaviour
{
}
