/*
 * Declares a MonoBehaviour with no members, so it adds nothing beyond MonoBehaviour itself.
 */
using UnityEngine;


public class UI_WorldMapFirstStageElement : MonoBehaviour
{
}
