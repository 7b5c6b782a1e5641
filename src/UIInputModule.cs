using UnityEngine;

// SHELL G1
public class UIInputModule : MonoBehaviour
{
}
