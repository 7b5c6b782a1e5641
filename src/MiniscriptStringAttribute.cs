using UnityEngine;

/// <summary>
/// Marks a string field that holds MiniScript source, so the inspector shows it as a script box.
/// </summary>
public class MiniscriptStringAttribute : PropertyAttribute
{
}
