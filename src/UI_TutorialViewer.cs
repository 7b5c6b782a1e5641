using UnityEngine;

public class UI_TutorialViewer : MonoBehaviour
{
}
