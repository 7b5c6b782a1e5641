using UnityEngine;

/// <summary>
/// A boolean that several owners can change at once: each SetValue away from the base value nests
/// one level deeper, and the value returns to the base only when every such change is undone.
/// For a base of true, two SetValue(false) calls need two SetValue(true) calls before IsTrue again.
/// </summary>
[System.Serializable]
public class NestedBoolean
{
    [SerializeField]
    private bool baseValue;

    // Changes away from baseValue still in force; never negative.
    [SerializeField]
    private int depth;

    public NestedBoolean(bool baseValue)
    {
        this.baseValue = baseValue;
        depth = 0;
    }

    // A new false-based value for each field that uses it.
    public static NestedBoolean Default => new NestedBoolean(false);

    // A new true-based value for each field that uses it.
    public static NestedBoolean True => new NestedBoolean(true);

    public void SetValue(bool value)
    {
        if (value == baseValue)
        {
            // Undoes one change; extra calls at the base value change nothing.
            if (depth > 0)
            {
                depth--;
            }
        }
        else
        {
            depth++;
        }
    }

    public bool IsTrue()
    {
        return depth > 0 ? !baseValue : baseValue;
    }

    public bool IsFalse()
    {
        return !IsTrue();
    }
}
