using UnityEngine;

public class UI_StoneTabletAppliedFrame : MonoBehaviour
{
}
