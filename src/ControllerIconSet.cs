using UnityEngine;

// SHELL G1
public class ControllerIconSet : ScriptableObject
{
}
