using UnityEngine;

// SHELL G1
public class UIHudFx : ObjectPoolable
{
}
