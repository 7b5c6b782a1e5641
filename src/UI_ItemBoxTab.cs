using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 아이템박스 UI의 각 탭(아티팩트 / 주머니)을 구성하기 위한 인터페이스 역할의 컴포넌트.
/// ContentRoot는 스크롤뷰가 할당된 경우 content rect를, 아니면 자신의 transform을 반환합니다.
/// </summary>
public class UI_ItemBoxTab : MonoBehaviour {
    /// <summary> 비워두면 자신의 transform 을 사용 </summary>
    public ScrollRect scrollView;

    /// <summary> 탭 콘텐츠가 들어갈 루트 Transform </summary>
    public Transform ContentRoot => (scrollView != null) ? scrollView.content : transform;
}
