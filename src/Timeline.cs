using System;
using System.Reflection;

/// <summary>
/// Marks methods that a boss's timed sequence (its timeline) may call by name. Register adds the
/// method to the timeline; Scope says on which side of the network it is meant to run.
/// </summary>
public static class Timeline
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public sealed class RegisterAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public sealed class ScopeAttribute : Attribute
    {
        public EScope Scope { get; }

        public ScopeAttribute(EScope scope)
        {
            Scope = scope;
        }
    }

}
