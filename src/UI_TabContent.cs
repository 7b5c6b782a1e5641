using UnityEngine;

public class UI_TabContent : MonoBehaviour
{
}
