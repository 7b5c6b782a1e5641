/*
 * Holds ground, wall and cliff palette object lists, and runs in edit mode as well as play mode.
 */
using UnityEngine;

[ExecuteAlways]
public class GroundWallBrushSync : MonoBehaviour
{
	public GameObject[] groundPalettes= new GameObject[0];
	public GameObject[] wallPalettes= new GameObject[0];
	public GameObject[] cliffPalettes=new GameObject[0];
}
