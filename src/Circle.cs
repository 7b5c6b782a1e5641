using UnityEngine;

// SHELL G1
public class Circle : AoeWarningShape
{
}
