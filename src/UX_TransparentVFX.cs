using UnityEngine;

// SHELL G1
public class UX_TransparentVFX : MonoBehaviour
{
}
