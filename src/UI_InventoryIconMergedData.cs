using UnityEngine;

/// <summary>
/// The parts of one inventory cell's prefab that the inventory panel reaches: the item icon and
/// the frames drawn over it (tablet effects, charm criteria, level, category, dependency), its
/// canvas, red dot and combo flash. The panel also tells a sub bag cell which scroll content and
/// which base object it lives in.
/// </summary>
public class UI_InventoryIconMergedData : MonoBehaviour
{
    [Header("Icon")]
    public UI_NewInventoryIcon icon;
    public Canvas itemIconCanvas;
    public GameObject itemReddot;

    [Header("Frames")]
    public UI_StoneTabletAppliedFrame stoneTabletFrame;
    public UI_CharmCriteriaFrame charmCriteriaFrame;
    public UI_InventoryLevelFrame inventoryLevelFrame;
    public GameObject categoryFrame;
    public RectTransform dependencyFrame;

    [Header("Fx")]
    public SimpleAnimator2D_UI comboEffectAnimator;

    [Header("Layout")]
    [Tooltip("이 칸이 들어 있는 스크롤 내용물 (패널이 채운다).")]
    public RectTransform scrollContent;
    [Tooltip("이 칸이 속한 영역, 예: 보조 가방 (패널이 채운다).")]
    public RectTransform baseObject;

    private void Awake()
    {
        if (!icon)
        {
            icon = GetComponentInChildren<UI_NewInventoryIcon>(true);
        }

        if (!itemIconCanvas && icon)
        {
            itemIconCanvas = icon.GetComponentInParent<Canvas>();
        }
    }
}
