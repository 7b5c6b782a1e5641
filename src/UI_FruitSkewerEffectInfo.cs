using UnityEngine;

public class UI_FruitSkewerEffectInfo : MonoBehaviour
{
}
