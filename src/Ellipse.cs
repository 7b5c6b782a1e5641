using UnityEngine;

// SHELL G1
public class Ellipse : AoeWarningShape
{
}
