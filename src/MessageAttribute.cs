/*
 * A property attribute that carries one message string for the inspector.
 */
using UnityEngine;

public class MessageAttribute : PropertyAttribute
{
    public string message;
    public MessageAttribute(string message)
    {
        this.message = message;
    }
}
