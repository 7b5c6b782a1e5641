using UnityEngine;

// SHELL G1
public class AOEWarningFactory : MonoBehaviour
{
}
