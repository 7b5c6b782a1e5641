using UnityEngine;

public class UI_FruitSkewerSelectedIcon : MonoBehaviour
{
}
