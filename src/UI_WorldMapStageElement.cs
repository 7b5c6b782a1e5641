using UnityEngine;

public class UI_WorldMapStageElement : MonoBehaviour
{
}
