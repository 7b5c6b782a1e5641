using UnityEngine;

// SHELL G1
public class AllyMark : MonoBehaviour
{
}
