using UnityEngine;

// SHELL G1
public class ControllerManager : MonoBehaviour
{
}
