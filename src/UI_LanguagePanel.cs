using UnityEngine;

public class UI_LanguagePanel : UIBase
{
}
