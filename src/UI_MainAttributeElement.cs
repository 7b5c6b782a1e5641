using UnityEngine;

public class UI_MainAttributeElement : MonoBehaviour
{
}
