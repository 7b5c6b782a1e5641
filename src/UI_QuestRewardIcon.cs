using UnityEngine;

public class UI_QuestRewardIcon : MonoBehaviour
{
}
