using UnityEngine;

// SHELL G1
public class HUDMapData : object
{
}
