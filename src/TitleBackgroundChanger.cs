using UnityEngine;

public class TitleBackgroundChanger : MonoBehaviour
{
}
