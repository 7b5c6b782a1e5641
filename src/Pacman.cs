using UnityEngine;

// SHELL G1
public class Pacman : AoeWarningShape
{
}
