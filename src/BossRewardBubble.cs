using UnityEngine;

// SHELL G1
public class BossRewardBubble : MonoBehaviour
{
}
