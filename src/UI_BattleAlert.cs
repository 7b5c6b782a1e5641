using UnityEngine;

// SHELL G1
public class UI_BattleAlert : UIBase
{
}
