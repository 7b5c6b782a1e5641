using UnityEngine;

public class UI_EarlyAccessEndPopup : UI_MessageBox
{
}
