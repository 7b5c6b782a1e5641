using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// UI 상에 있는 텔레포트 아이콘 중 각 하나의 대한 스크립트.
/// </summary>
public class UI_TeleportButton : MonoBehaviour
{
    /// <summary>
    /// 이동할 스테이지의 이름을 표시하는 텍스트.
    /// </summary>
    public TextMeshProUGUI placeText;

    /// <summary>
    /// 이동할 스테이지
    /// </summary>
    public StageEntity stage;

    UIBase parent;

    /// <summary>
    /// 버튼 초기화.
    /// </summary>
    public void Initialize(UIBase parent, StageEntity stage)
    {
        this.parent = parent;
        this.stage = stage;
        // The label shows the GameObject name of the stage, and that same name is the key passed
        // to LoadStageAndMove.
        placeText.text = stage.name;
    }

    /// <summary>
    /// 연결된 스테이지로 이동 시키는 함수.
    /// </summary>
    public void Teleport()
    {
        // The stage load is requested before the parent closes, because closing destroys this
        // button through the panel's OnClosed.
        DungeonManager.Instance.LoadStageAndMove(stage.name);
        parent.Close();
    }

    /// <summary>
    /// 버튼에 대한 클릭 이벤트 함수.
    /// </summary>
    public void OnClick()
    {
        Teleport();
    }

    /// <summary>
    /// 버튼이 선택되었을 때 하이라이트를 설정합니다.
    /// </summary>
    public void SetHighlight(bool highlighted)
    {
        // 스케일을 1.2배로 하이라이트
        transform.localScale = highlighted ? Vector3.one * 1.2f : Vector3.one;
    }
}
