using UnityEngine;

public class UI_CharmCriteriaFrame : MonoBehaviour
{
}
