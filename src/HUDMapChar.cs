using UnityEngine;

// SHELL G1
public class HUDMapChar : object
{
}
