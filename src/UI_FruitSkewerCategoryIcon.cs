using UnityEngine;

public class UI_FruitSkewerCategoryIcon : MonoBehaviour
{
}
