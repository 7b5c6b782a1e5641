using System;

/// <summary>
/// Value type of the "from"/"to" ports that chain cutscene nodes; it carries nothing.
/// </summary>
[Serializable]
public class CutSceneEmpty
{
}
