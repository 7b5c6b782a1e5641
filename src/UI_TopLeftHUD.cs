/*
 * An empty MonoBehaviour whose Start and Update do nothing.
 */
using UnityEngine;

public class UI_TopLeftHUD : MonoBehaviour
{
	void Start()
	{

	}

	void Update()
	{
	}
}
