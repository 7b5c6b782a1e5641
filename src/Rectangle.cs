using UnityEngine;

// SHELL G1
public class Rectangle : AoeWarningShape
{
}
