using UnityEngine;

// SHELL G1
public class UI_ShieldDefenseRange : UI_ObjectPoolable
{
}
