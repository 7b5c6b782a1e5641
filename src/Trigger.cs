/// <summary>
/// A one-shot flag, like an animator trigger: SetValue(true) arms it and the first IsTriggered that
/// reads it true also clears it, so one request moves a state machine once.
/// </summary>
[System.Serializable]
public class Trigger
{
    // Stagger time used with hit level 999 (a custom-time knockback), the same as an ordinary
    // heavy hit.
    public const float DefaultKnockbackTime = 0.66f;

    private bool isTriggered;

    public Trigger(bool isTriggered = false)
    {
        this.isTriggered = isTriggered;
    }

    public void SetValue(bool value)
    {
        isTriggered = value;
    }

    /// <summary>
    /// Returns whether the trigger is armed and disarms it.
    /// </summary>
    public bool IsTriggered()
    {
        if (isTriggered)
        {
            isTriggered = false;
            return true;
        }
        return false;
    }
}
