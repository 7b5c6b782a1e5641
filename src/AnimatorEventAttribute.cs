using System;

/// <summary>
/// Marks a parameterless method that an Animator2D frame may call by name (the frame's eventName).
/// The description is only a note for the animation editor.
/// </summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
public class AnimatorEventAttribute : Attribute
{
    public string Description { get; }

    public AnimatorEventAttribute()
    {
        Description = "";
    }

    public AnimatorEventAttribute(string description)
    {
        Description = description;
    }
}
