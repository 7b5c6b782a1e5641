using UnityEngine;

public class UI_EAScreen : UIBase
{
}
