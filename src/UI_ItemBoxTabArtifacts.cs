using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// 아이템박스 UI의 "아티팩트" 탭 루트. 슬롯 컨테이너와
/// 현재 아티팩트 조합(Combo) 정보를 표시할 UI 요소를 보관합니다.
/// </summary>
public class UI_ItemBoxTabArtifacts : MonoBehaviour {
    /// <summary> 아티팩트 슬롯들이 배치될 컨테이너 </summary>
    public RectTransform contentsContainer;

    /// <summary> 조합(Combo) 아이콘 이미지 - 현재 조합 정보를 표시 </summary>
    public Image comboImage;

    /// <summary> 조합(Combo) 정보를 표시하는 텍스트 </summary>
    public TextMeshProUGUI comboText;
}
