/*
 * Asset listing tutorial popups for the journal and developer console. Each Entry pairs its image
 * and text RectTransforms with title sources, a hidden flag and a save-key unlock rule, all
 * described by its tooltips. The class holds data only and does no lookup or translation itself.
 */
using UnityEngine;
using UnityEngine.Serialization;

/// <summary>
/// Adds a Dev/TutorialBrowserData item to the asset creation menu.
/// </summary>
[CreateAssetMenu(fileName = "TutorialBrowserData", menuName = "Dev/TutorialBrowserData")]
public class TutorialBrowserData : ScriptableObject
{
    /// <summary>
    /// Serializable so Unity stores the entries inside the asset and shows them in the inspector.
    /// </summary>
    [System.Serializable]
    public class Entry
    {
        [Tooltip("안 바뀌는 식별 키. 프리팹 이름(TutorialImage_<category>_NN)에서 자동 추출된다. AutoFill 매칭 기준이므로 직접 수정하지 말 것.")]
        public string category;

        [Tooltip("에디터 리스트(요약 패널)에만 보이는 이름표. 실제 게임 팝업 제목에는 안 쓰인다. 자유롭게 수정 가능(예: 한국어). AutoFill은 category로 매칭하므로 바꿔도 안전.\n\n※ 게임에 표시되는 제목은 아래 우선순위로 결정됨:\n① titleKeys → ② popupTitle → ③ titleKey → ④ displayName(로 loc 키 시도)")]
        public string displayName;

        [Tooltip("[제목 우선순위 ②] 번역 안 하고 그대로 표시할 제목 문자열. titleKeys가 비어있을 때만 사용. (특정 언어 대응 안 되므로 보통은 titleKey/titleKeys 권장)")]
        public string popupTitle;

        [Tooltip("[제목 우선순위 ③] 팝업 제목으로 쓸 로컬라이제이션 키 1개. titleKeys·popupTitle이 모두 비어있을 때 사용. 예: TutorialMessageBoxTitle_Magic → '마법'")]
        public string titleKey;

        [Tooltip("체크하면 목록(저널·개발자 콘솔)에서 숨김. 스토리/진행 팝업 등 실제 튜토리얼이 아닌 항목용. AutoFill 재실행해도 유지됨.")]
        public bool hidden;

        [Tooltip("저널 노출 조건용 세이브 키. 비어있으면 항상 통과(노출). 값이 있으면 세이브의 bool 값이 unlockValue와 같을 때만 저널 목록에 노출된다 — 즉 인게임에서 실제로 본 튜토리얼만 표시. 키가 세이브에 없으면 '안 본 것'으로 판정. hidden이면 이 키와 무관하게 숨김.\n\n※ int 카운트 키(구매 횟수 등)는 \"int:키이름\" 문법 사용 — 1 이상이면 '본 것', unlockValue 무시. int 키를 접두사 없이 넣으면 캐스트 예외가 나므로 주의.")]
        public string unlockKey;

        [Tooltip("[제목 우선순위 ①·최우선] 여러 loc 키를 각각 번역해 ' - '로 이어붙여 제목 생성(다국어 유지). 1개 이상 넣으면 popupTitle/titleKey보다 우선.\n예: [Weapon_SwordAndShield, TutorialMessageBoxTitle_Basic] → '검과 방패 - 기초'")]
        public string[] titleKeys;

        public RectTransform[] images;
        public RectTransform[] texts;

        /// <summary>
        /// Defaults to true, so a new entry counts as seen when its key holds true.
        /// </summary>
        [Tooltip("'본 것'으로 판정할 세이브 값(타겟).\n· B형(보면 true 기록: Saw~, ~TutorialEnd, HardModeUnlockTutorial, ShrineOrbAcquired 등) → 체크(true)\n· A형(보면 false 기록: OpenPresetSelectorTutorial, MagicTutorial_New 등 대부분) → 체크 해제(false)\n키가 세이브에 없으면 자동으로 타겟의 반대값으로 읽어 '안 본 것' 처리된다.")]
        public bool unlockValue = true;
    }

    public Entry[] entries;
}
