using UnityEngine;

// SHELL G1
public class Diamond : AoeWarningShape
{
}
