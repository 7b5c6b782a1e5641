using UnityEngine;

// SHELL G1
public class BlackScreen : MonoBehaviour
{
}
