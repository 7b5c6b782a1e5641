using UnityEngine;

public class UI_GameOver_DealLabel : MonoBehaviour
{
}
