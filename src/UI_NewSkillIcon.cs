/*
 * Declares an empty UIBase element with no members of its own.
 */
using UnityEngine;
using UnityEngine.UI;
using Mirror;



public class UI_NewSkillIcon : UIBase
{

}
