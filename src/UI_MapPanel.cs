using UnityEngine;

public class UI_MapPanel : UIBase
{
}
