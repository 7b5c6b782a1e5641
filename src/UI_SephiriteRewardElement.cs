using UnityEngine;

public class UI_SephiriteRewardElement : MonoBehaviour
{
}
