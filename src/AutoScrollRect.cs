using UnityEngine;

public class AutoScrollRect : MonoBehaviour
{
}
