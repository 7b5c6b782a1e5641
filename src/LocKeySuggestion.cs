/*
 * Field-only marker attribute; its constructor arguments are accepted but not stored.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

[AttributeUsage(AttributeTargets.Field)]
public class LocKeySuggestion : Attribute
{
    public LocKeySuggestion(string prefix, string infix, string postfix)
    {

    }
}
