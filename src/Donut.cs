using UnityEngine;

// SHELL G1
public class Donut : AoeWarningShape
{
}
