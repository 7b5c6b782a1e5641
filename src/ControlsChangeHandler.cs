using UnityEngine;

// SHELL G1
public class ControlsChangeHandler : MonoBehaviour
{
}
