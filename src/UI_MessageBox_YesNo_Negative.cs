/*
 * Declares no members, so it behaves as the yes/no message box it inherits.
 */
using UnityEngine;

public class UI_MessageBox_YesNo_Negative : UI_MessageBox_YesNo
{

}
