using UnityEngine;

// SHELL G1
public class AoeWarningShape : object
{
}
