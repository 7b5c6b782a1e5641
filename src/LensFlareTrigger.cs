/*
 * Declares a component with no fields or behaviour.
 */
using UnityEngine;

public class LensFlareTrigger : MonoBehaviour
{
    
}
