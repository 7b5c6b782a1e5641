/*
 * Passes animation events on this object to the linked Unit_KnightDemon methods of the same name.
 */
using UnityEngine;

public class Unit_KnightDemonAnimation : MonoBehaviour
{
	public Unit_KnightDemon knightDemon;

	public void EndAtkAni()
	{
		knightDemon.EndAtkAni();
	}

	public void FireAni(int idx)
	{
		knightDemon.FireAni(idx);
	}

	public void CreateWarningAni(int idx)
	{
		knightDemon.CreateWarningAni(idx);
	}

	public void AllowReAimAni()
	{
		knightDemon.AllowReAimAni();
	}
}
