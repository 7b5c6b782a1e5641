using UnityEngine;

public class UI_JournalPanel : UIBase
{
}
