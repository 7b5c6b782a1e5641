using UnityEngine;

// SHELL G1
public class UIManager : MonoBehaviour
{
}
