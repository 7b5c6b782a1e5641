/*
 * Runs a developer console panel. Text typed into a TMP input field is split on spaces, and the
 * first token is upper-cased and sent through one large switch to cheats, spawns, unlock routines,
 * save-file edits and panel openers; the later tokens are parsed as that command's arguments.
 * While the user types, OnCommandInputChanged fills a suggestion list from commandDescriptions or,
 * for a few commands, from parameterProviders. It tests both the raw text and the same text with
 * Hangul turned into the Latin letters of the keys it was typed on. Update moves a highlight with
 * the arrow keys and Tab and hands the chosen entry to ApplySuggestion on Enter. Connect has to
 * run before most commands, because they read playerUnitAvatar and playerLocalDataStorage; it also
 * sets a static avatar that the static journal helpers use while the static journal mode is on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using HeathenEngineering.SteamworksIntegration;
using HeathenEngineering.SteamworksIntegration.API;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Random = UnityEngine.Random;

/// <summary>
/// A single UIBase panel; the player state it keeps comes only from Connect, so the command cases
/// that dereference playerUnitAvatar without a check assume Connect ran first.
/// </summary>
public class UI_DevCommandlinePanel : UIBase, IUIPlayerSettable
{
    /// <summary>
    /// The input field drives the whole panel: OnOpened hooks its onSubmit to HandleCommandSubmit
    /// and its onValueChanged to OnCommandInputChanged, and ApplySuggestion rewrites its text.
    /// </summary>
    public TMP_InputField command;
    public GameObject sephiritePrefab;
    public GameObject sephiriteMiniBossPrefab;
    public GameObject sephiriteBossPrefab;
    public GameObject sephiriteTabletPrefab;
    
    /// <summary>
    /// Read only by TUTORIALSHOW, which refuses to run when this asset is missing or has no
    /// entries, and lists only entries whose hidden flag is off.
    /// </summary>
    [Header("Tutorial Browser Data")]
    public TutorialBrowserData tutorialBrowserData;
    
    /// <summary>
    /// Filled by Connect; most command cases use it without a null check, so they need a connected
    /// player.
    /// </summary>
    private PlayerAvatar playerUnitAvatar;
    /// <summary>
    /// Used by ADDSAPPHIRE and the pocket-dimension unlock routines, which read and write the local
    /// sapphire and purchase data through it.
    /// </summary>
    private PlayerLocalDataStorage playerLocalDataStorage;
    /// <summary>
    /// Static, so the mode toggled by GETTIEMFROMJOURNAL is shared by every instance and stays on
    /// after the panel closes; both journal helpers return false while it is off.
    /// </summary>
    private static bool isJournalAcquisitionMode = false;
    /// <summary>
    /// Static copy of the avatar for the static journal helpers, which have no instance to read
    /// playerUnitAvatar from; Connect sets it and Disconnect clears it, so the last connected
    /// player wins.
    /// </summary>
    private static PlayerAvatar staticPlayerUnitAvatar;
    
    // 추측 관련 필드들
    private GameObject suggestionPanel;
    /// <summary>
    /// Holds either command names or parameter values, depending on isShowingParameterSuggestions;
    /// the rows on screen and selectedSuggestionIndex both index into its first maxSuggestions
    /// entries.
    /// </summary>
    private List<string> suggestions = new List<string>();
    /// <summary>
    /// -1 means no row is highlighted; Update applies a suggestion on Enter only when this is 0 or
    /// more, and ShowSuggestions and HideSuggestions reset it so a stale index never applies to a
    /// rebuilt list.
    /// </summary>
    private int selectedSuggestionIndex = -1;
    /// <summary>
    /// Also bounds keyboard navigation: Update wraps the highlight within
    /// Mathf.Min(suggestions.Count, maxSuggestions), so with 10 matches only indices 0 to 5 are
    /// reachable.
    /// </summary>
    private int maxSuggestions = 6; // 스크롤바 없이 최대 표시 개수
    
    // 파라미터 추측 관련 필드들
    private Dictionary<string, System.Func<List<string>>> parameterProviders = new Dictionary<string, System.Func<List<string>>>();
    /// <summary>
    /// parameterProviders above maps an upper-case command name to a function that returns its
    /// cached candidate list; this field keeps the filtered result for the current argument, and
    /// suggestions is pointed at the same list.
    /// </summary>
    private List<string> currentParameterSuggestions = new List<string>();
    /// <summary>
    /// True while the list holds argument values; it decides whether CreateSuggestionItem appends a
    /// description and which branch ApplySuggestion takes.
    /// </summary>
    private bool isShowingParameterSuggestions = false;
    /// <summary>
    /// Upper-case name of the command whose argument is being completed, taken from the raw first
    /// token or, if only that matches a provider, from the layout-converted one.
    /// </summary>
    private string currentCommand = "";
    /// <summary>
    /// Index in the space-split text of the token being completed, where 1 is the first argument;
    /// ApplySuggestion keeps the tokens before it and replaces this one.
    /// </summary>
    private int currentParameterIndex = 0;
    
    /// <summary>
    /// Debuff that DEBUFFTEST applies to the player, with the player also passed as its source.
    /// </summary>
    public CharacterDebuff testDebuffPrefab;

    #region Korean to English mapping
    
    // 한글을 영자판으로 변환하는 매핑 테이블 (조합된 문자 처리)
    private Dictionary<char, char> koreanToEnglishMap = new Dictionary<char, char>()
    {
        // 자음
        {'ㅂ', 'q'}, {'ㅈ', 'w'}, {'ㄷ', 'e'}, {'ㄱ', 'r'}, {'ㅅ', 't'},
        {'ㅛ', 'y'}, {'ㅕ', 'u'}, {'ㅑ', 'i'}, {'ㅐ', 'o'}, {'ㅔ', 'p'},
        {'ㅁ', 'a'}, {'ㄴ', 's'}, {'ㅇ', 'd'}, {'ㄹ', 'f'}, {'ㅎ', 'g'},
        {'ㅗ', 'h'}, {'ㅓ', 'j'}, {'ㅏ', 'k'}, {'ㅣ', 'l'},
        {'ㅋ', 'z'}, {'ㅌ', 'x'}, {'ㅊ', 'c'}, {'ㅍ', 'v'},
        {'ㅠ', 'b'}, {'ㅜ', 'n'}, {'ㅡ', 'm'}
    };
    /// <summary>
    /// Splits each precomposed Hangul syllable into its initial, medial and final jamo by Unicode
    /// arithmetic and copies every other character unchanged. With code = c - '가', the final index
    /// is code % 28, the medial is (code / 28) % 21 and the initial is code / 588. Example: '한' is
    /// U+D55C, so code is 10588, giving final 4 (ㄴ), medial 0 (ㅏ) and initial 18 (ㅎ); the output is
    /// "ㅎㅏㄴ".
    /// </summary>
    private string DecomposeHangul(string input)
    {
        if (string.IsNullOrEmpty(input)) return input;
       
        // Five slots per input character cover the longest case: one initial, a medial split into
        // two and a final split into two, as in '뷁', which becomes ㅂ ㅜ ㅔ ㄹ ㄱ.
        var result = new char[input.Length * 5];
        int resultIndex = 0;
       
        foreach (char c in input)
        {
            // '가' to '힣' is the full block of 19 × 21 × 28 = 11172 precomposed syllables;
            // separately typed jamo, Latin letters, digits and spaces fall to the else branch.
            if (c >= '가' && c <= '힣')
            {
                int code = c - '가';
                int jongseong = code % 28;
                // Subtracting jongseong first makes the division exact, and the integer result
                // equals code / 28; % 21 then keeps only the medial part.
                int jungseong = ((code - jongseong) / 28) % 21;
                int chosung = (code - jongseong) / 28 / 21;
               
                // 초성
                char chosungChar = GetChosung(chosung);
                result[resultIndex++] = chosungChar;
               
                // 중성
                var jungChars = GetJungsung(jungseong);
                foreach (char jc in jungChars)
                {
                    // Zero entries are skipped, so no '\0' ever reaches the output; of the tables,
                    // only the final table contains one.
                    if (jc != 0) result[resultIndex++] = jc;
                }
               
                // 종성 (있을 경우)
                if (jongseong > 0)
                {
                    var jongChars = GetJongsung(jongseong);
                    foreach (char jc in jongChars)
                    {
                        if (jc != 0) result[resultIndex++] = jc;
                    }
                }
            }
            else
            {
                result[resultIndex++] = c;
            }
        }
       
        // Only the filled part of the buffer becomes the string, so its length is the real jamo
        // count, up to five times the input length.
        return new string(result, 0, resultIndex);
    }

    // 초성 가져오기 (호환 jamo)
    private char GetChosung(int cho)
    {
        // Initial consonants in Unicode order, so the index 0 to 18 computed by DecomposeHangul
        // selects directly; the array is rebuilt on every call.
        char[] chosungs = {
            'ㄱ', 'ㄲ', 'ㄴ', 'ㄷ', 'ㄸ', 'ㄹ', 'ㅁ', 'ㅂ', 'ㅃ', 'ㅅ', 'ㅆ',
            'ㅇ', 'ㅈ', 'ㅉ', 'ㅊ', 'ㅋ', 'ㅌ', 'ㅍ', 'ㅎ'
        };
        return chosungs[cho];
    }

    // 중성 가져오기
    private char[] GetJungsung(int jung)
    {
        // Compound vowels are returned as their two component vowels so that each part has its own
        // entry in the key map; index 9 (ㅘ) yields ㅗ and ㅏ, which map to "hk".
        char[][] jungsungs = {
            new[] {'ㅏ'}, new[] {'ㅐ'}, new[] {'ㅑ'}, new[] {'ㅒ'}, new[] {'ㅓ'},
            new[] {'ㅔ'}, new[] {'ㅕ'}, new[] {'ㅖ'}, new[] {'ㅗ'}, new[] {'ㅗ', 'ㅏ'},
            new[] {'ㅗ', 'ㅐ'}, new[] {'ㅗ', 'ㅣ'}, new[] {'ㅛ'}, new[] {'ㅜ'},
            new[] {'ㅜ', 'ㅓ'}, new[] {'ㅜ', 'ㅔ'}, new[] {'ㅜ', 'ㅣ'}, new[] {'ㅠ'},
            new[] {'ㅡ'}, new[] {'ㅡ', 'ㅣ'}, new[] {'ㅣ'}
        };
        return jungsungs[jung];
    }

    // 종성 가져오기
    private char[] GetJongsung(int jong)
    {
        // Index 0 stands for "no final"; compound finals are split like compound vowels, so index
        // 3 (ㄳ) becomes ㄱ and ㅅ.
        char[][] jongsungs = {
            new[] {'\0'}, new[] {'ㄱ'}, new[] {'ㄲ'}, new[] {'ㄱ', 'ㅅ'}, new[] {'ㄴ'},
            new[] {'ㄴ', 'ㅈ'}, new[] {'ㄴ', 'ㅎ'}, new[] {'ㄷ'}, new[] {'ㄹ'},
            new[] {'ㄹ', 'ㄱ'}, new[] {'ㄹ', 'ㅁ'}, new[] {'ㄹ', 'ㅂ'}, new[] {'ㄹ', 'ㅅ'},
            new[] {'ㄹ', 'ㅌ'}, new[] {'ㄹ', 'ㅍ'}, new[] {'ㄹ', 'ㅎ'}, new[] {'ㅁ'},
            new[] {'ㅂ'}, new[] {'ㅂ', 'ㅅ'}, new[] {'ㅅ'}, new[] {'ㅆ'}, new[] {'ㅇ'},
            new[] {'ㅈ'}, new[] {'ㅊ'}, new[] {'ㅋ'}, new[] {'ㅌ'}, new[] {'ㅍ'}, new[] {'ㅎ'}
        };
        return jongsungs[jong];
    }

    // 메인 변환 함수 (분해 후 매핑)
    private string ConvertKoreanToEnglish(string input)
    {
        // Maps typed Korean back to the Latin letters of the same keys in two passes: decompose
        // syllables into jamo, then replace each jamo that has an entry in koreanToEnglishMap.
        // Example: "ㅅㅎㅡ" becomes "tgm", which OnCommandInputChanged upper-cases and matches to
        // TGM; "한" becomes "gks", three characters for one. Null or empty input is returned as is.
        if (string.IsNullOrEmpty(input)) return input;
       
        // 1단계: 조합형 한글 → Jamo로 분해
        string jamoString = DecomposeHangul(input);
       
        // 2단계: Jamo → 영어 매핑
        char[] result = new char[jamoString.Length];
       
        // koreanToEnglishMap lists only single jamo with lower-case letters. The double consonants
        // ㄲ ㄸ ㅃ ㅆ ㅉ and the vowels ㅒ ㅖ have no entry, so they are copied through unchanged, like
        // digits, spaces and Latin letters.
        for (int i = 0; i < jamoString.Length; i++)
        {
            char c = jamoString[i];
           
            // 매핑 테이블에서 찾기
            if (koreanToEnglishMap.TryGetValue(c, out char english))
            {
                result[i] = english;
            }
            else
            {
                // 매핑에 없는 문자는 그대로 유지 (숫자, 영어, 특수문자 등)
                result[i] = c;
            }
        }
       
        return new string(result);
    }
    #endregion

    // 명령어 설명 (매개변수가 필요한 명령어는 "매개변수:"를 포함)
    private Dictionary<string, string> commandDescriptions = new Dictionary<string, string>()
    {
        { "MS", "미니스크립트 즉석 실행 (매개변수: 스크립트, 여러 문장은 ; 로 구분)" },
        { "RUNSCRIPT", "미니스크립트 즉석 실행 (매개변수: 스크립트, 여러 문장은 ; 로 구분)" },
        { "MIRACLE", "미라클 셀렉터 생성" },
        { "ROOMINFO", "방 정보 표시 토글" },
        { "MULTI", "멀티플레이어 패널 열기" },
        { "ADDPOTIONSTORAGE", "포션 저장소 추가" },
        { "PASSIVE", "패시브 패널 열기" },
        { "WEAPONENHANCEMENT", "무기 강화 패널 열기" },
        { "TGM", "무적 모드 토글" },
        { "ADDKEY", "열쇠 추가 (매개변수: 키 ID)" },
        { "SUICIDE", "자살 명령어" },
        { "ADDSAPPHIRE", "사파이어 추가 (매개변수: 수량)" },
        { "COSTUME", "코스튬 패널 열기" },
        { "EQUIPCOSTUME", "코스튬 장착 (매개변수: 코스튬 ID)" },
        { "UNLOCKCOSTUME", "코스튬 강제 언락 (매개변수: 코스튬 ID)" },
        { "UNLOCKCOSTUMEALL", "모든 코스튬 강제 언락" },
        { "UNLOCKCOSTUMESKINALL", "모든 코스튬 외형 강제 해금" },
        { "LOCKCOSTUME", "코스튬 잠금 처리 (매개변수: 코스튬 ID)" },
        { "CONNECT", "다른 호스트에 연결 (매개변수: 호스트 ID)" },
        { "GOTOHOSTTOWN", "호스트 마을로 이동" },
        { "GOTOMYTOWN", "내 마을로 이동" },
        { "WORLDMAP", "월드맵 패널 열기" },
        { "DISTORTION", "화면 왜곡 효과 재생" },
        { "GLITCH", "글리치 효과 재생" },
        { "SUMMON", "유닛 소환 (매개변수: 유닛 ID, [선택적] 수량)" },
        { "SUMMON_POS", "지정 위치에 유닛 소환 (매개변수: 유닛 ID, X, Y)" },
        { "WARNINGTEST", "런타임 생성 범위 경고 테스트 (매개변수: 형태[ellipse/circle/diamond/donut/rectangle], 가로크기, [선택적] 세로크기)" },
        { "SUMMONNPC", "NPC 소환 (매개변수: NPC 이름)" },
        { "TREESHOP", "트리 상점 패널 열기" },
        { "TUTORIALCLEAR", "튜토리얼 클리어 처리" },
        { "SETLANGUAGE", "언어 설정 변경 (매개변수: 언어 코드)" },
        { "SETRESOLUTION", "해상도 설정 (매개변수: 가로, 세로, 전체화면)" },
        { "SETSWITCH", "스위치 설정 (매개변수: 스위치명, 상태)" },
        { "SETDESTINYSWITCH", "데스티니 스위치 설정 (매개변수: 스위치명, 상태)" },
        { "STUN", "스턴 상태 적용" },
        { "TELEPORT", "텔레포트 패널 열기" },
        { "ABILITY", "어빌리티 패널 열기" },
        { "ITEMBOX", "아이템 박스 패널 열기" },
        { "DESTINYBOOK", "데스티니 북 패널 열기" },
        { "MESSAGEBOX", "메시지 박스 테스트" },
        { "RESTART", "게임 재시작" },
        { "SKIPPROLOGUE", "프롤로그 스킵" },
        { "ADDEXP", "경험치 추가 (매개변수: 수량)" },
        { "ADDITEM", "아이템 추가 (매개변수: 아이템 ID, 수량)" },
        { "ADDWEAPON", "무기 추가 (매개변수: 무기 ID)" },
        { "UNEQUIPWEAPON", "무기 해제" },
        { "ADDMONEY", "돈 추가 (매개변수: 수량)" },
        { "IDENTIFICATION", "아이템 감정 패널 열기" },
        { "ENCHANT", "인챈트 패널 열기" },
        { "SAVE", "게임 저장" },
        { "ADDDICE", "주사위 추가 (매개변수: 수량)" },
        { "ADDMAXDICE", "최대 주사위 증가 (매개변수: 수량)" },
        { "HIDEUI", "UI 숨기기" },
        { "SHOWUI", "UI 표시" },
        { "ADDINVENTORYSTORAGE", "인벤토리 저장공간 추가 (매개변수: 수량)" },
        { "REVIVE", "플레이어 부활 (매개변수: 플레이어 ID)" },
        { "DAMAGE", "플레이어에게 데미지 (매개변수: 플레이어 ID)" },
        { "SETCUSTOMSTAT", "커스텀 스탯 설정 (매개변수: 스탯명, 수치)" },
        { "READY", "멀티플레이어 준비 상태로 변경" },
        { "CLEARSTEAMCLOUD", "스팀 클라우드 초기화" },
        { "HARDMODE", "하드모드 패널 열기" },
        { "HARDMODEREWARDUNLOCK", "하드모드 보상 패시브 포인트 모두 해금" },
        { "SNARE_START", "잡힘 시작" },
        { "SNARE_STOP", "잡힘 종료" },
        { "ADDPASSIVEPOINT", "패시브 포인트 추가 (매개변수: 수량)" },
        { "POCKETDIMENSIONSHOP", "아공간 상점" },
        { "UNLOCKPOCKETDIMENSIONSHOPITEM", "아공간 상점 아이템 모두 해금" },
        { "UNLOCKBOSSITEM", "보스 아이템 모두 해금" },
        { "SAVEBACKUP", "현재 세이브 파일 백업 생성" },
        { "PROPSPAWN", "프롭 소환 (매개변수: 프롭 ID)" },
        { "DIMENSIONPOCKET", "차원 주머니 열기" },
        { "LORE_ALLVIEW", "모든 로어엔티티를 조회됨 상태로 변경" },
        { "LORE_ALLNEW", "모든 로어엔티티를 미조회 상태로 변경" },
        { "MULTIINVENTORY", "멀티플레이어 인벤토리 열기 (매개변수: 플레이어 ID)" },
        { "CHAPTER", "챕터 선택" },
        { "TUTORIALSHOW", "튜토리얼 카테고리 팝업" },
        { "TAGBAN", "과일 꼬치 패널 열기(던전 밖에서만 적용됨)" },
        { "EARLYACCESSENDPANEL", "얼리 액세스 종료 패널 열기" },
        { "GETTIEMFROMJOURNAL", "저널에서 오른쪽 클릭으로 아이템/무기 즉시 획득 모드 토글" },
        { "UNLOCKALLWEAPON", "모든 무기 강제 언락" },
        { "UNLOCKTREESHOPITEMALL", "모든 트리샵 아이템 해금 (NewCharm_Boss 제외)" },
        { "LOCKTREESHOPITEM", "트리샵 아이템 잠금 처리 (매개변수: 트리샵 아이템 ID)" },
        { "UNLOCKALL", "모든 언락 가능한 항목 일괄 해금" },
        { "RESETALLACHIEVEMENT", "모든 업적 초기화" },
        { "CHANGEFONT", "폰트 변경 (매개변수: 언어, 폰트 이름)" },
        { "BOSSALLGENERATE", "스테이지 생성 시 모든 보스 생성" },
        { "TOGGLESEPHIRITESKIPGUIDE", "Toggle Item Reward UI's Skip Guide" },
        { "SWAPSUBBAGANDINVENTORY", "Swap sub bag and inventory (params X, Y, XSubBag)" },
        { "ENEMYHPMULTIPLIER", "Enemy HP Multiplier (150 = 150%)" }
    };
    
    /// <summary>
    /// Looks up the avatar and local data storage on the given player object. GetComponent returns
    /// null for a missing component, and the unguarded command cases then fail when they
    /// dereference playerUnitAvatar. The static copy is what the static journal methods read.
    /// </summary>
    public void Connect(GameObject playerObject)
    {
        playerUnitAvatar = playerObject.GetComponent<PlayerAvatar>();
        playerLocalDataStorage = playerObject.GetComponent<PlayerLocalDataStorage>();
        staticPlayerUnitAvatar = playerUnitAvatar;
    }

    /// <summary>
    /// Clears both avatar references, so the guarded commands and the journal helpers log or skip
    /// instead of acting on a player that left.
    /// </summary>
    public void Disconnect()
    {
        playerUnitAvatar = null;
        staticPlayerUnitAvatar = null;
    }

    /// <summary>
    /// Each open clears the text and registers the two listeners that OnClosed removes. It also
    /// re-registers the parameter providers, which uses the same keys so repeated opens only
    /// overwrite, and builds a fresh suggestion panel.
    /// </summary>
    public override void OnOpened()
    {
        base.OnOpened();
        command.text = "";
        // UnityEvent accepts the same listener twice, so an open without a matching OnClosed in
        // between would make every submit and every keystroke run twice.
        command.onSubmit.AddListener(HandleCommandSubmit);
        command.onValueChanged.AddListener(OnCommandInputChanged);
        
        // 파라미터 추측 제공자들 초기화
        InitializeParameterProviders();
        
        // Must run before any text change, since OnCommandInputChanged, HideSuggestions and Update
        // all dereference suggestionPanel.
        CreateSuggestionPanel();
    }

    /// <summary>
    /// Focuses the field whenever the panel gains control, so typing can start without a click.
    /// </summary>
    protected override void OnControlEnabled()
    {
        base.OnControlEnabled();
        command.ActivateInputField();
    }

    #region Suggestion System

    /// <summary>
    /// Builds the dark box that lists suggestions as a sibling of the input field, first destroying
    /// the one from a previous open so boxes do not pile up; it starts hidden and gets its height
    /// only in ShowSuggestions.
    /// </summary>
    private void CreateSuggestionPanel()
    {
        if (suggestionPanel != null)
        {
            Destroy(suggestionPanel);
        }

        // 추측 패널 생성
        suggestionPanel = new GameObject("SuggestionPanel", typeof(RectTransform));
        suggestionPanel.transform.SetParent(command.transform.parent);
        
        // RectTransform 설정
        var rectTransform = suggestionPanel.GetComponent<RectTransform>();
        // The pivot is at the top-left and both anchors sit on the parent's bottom edge, stretched
        // horizontally. The box's top is placed 170 units above that edge, and because the pivot
        // is at the top, the height set later grows the box downward.
        rectTransform.pivot = new Vector2(0, 1);
        rectTransform.anchorMin = new Vector2(0, 0);
        rectTransform.anchorMax = new Vector2(1, 0);
        rectTransform.localScale = Vector3.one;
        rectTransform.sizeDelta = new Vector2(0, 0);
        rectTransform.anchoredPosition = new Vector2(0, 170);
        // Insets the stretched box 200 units from the parent's left edge and 80 units from its
        // right edge.
        rectTransform.offsetMin = new Vector2(200, rectTransform.offsetMin.y);
        rectTransform.offsetMax = new Vector2(-80, rectTransform.offsetMax.y);

        
        // VerticalLayoutGroup 추가
        var verticalLayoutGroup = suggestionPanel.AddComponent<VerticalLayoutGroup>();
        // The layout group sizes the rows: childControlHeight together with each row's
        // LayoutElement minHeight of 20 makes every row 20 units high. The negative spacing of
        // -3.5 overlaps neighbouring rows, which ShowSuggestions accounts for in its height
        // formula.
        verticalLayoutGroup.padding = new RectOffset(-3, 7, 0, 7);
        verticalLayoutGroup.spacing = -3.5f;
        verticalLayoutGroup.childForceExpandWidth = true;
        verticalLayoutGroup.childForceExpandHeight = false;
        verticalLayoutGroup.childControlWidth = true;
        verticalLayoutGroup.childControlHeight = true;

        
        var background = suggestionPanel.AddComponent<UnityEngine.UI.Image>();
        background.color = new Color(0, 0, 0, 0.95f);
        // With raycastTarget off the box ignores pointer raycasts; nothing here handles clicks, so
        // suggestions are chosen with the keyboard only.
        background.raycastTarget = false;
        

        suggestionPanel.SetActive(false);
    }

    // 파라미터 제공자들 초기화
    private void InitializeParameterProviders()
    {
        // Only these five commands get argument completion, and SUMMON and SUMMON_POS share one
        // unit-ID list; any other command gets no suggestions once a second token is typed.
        parameterProviders["SUMMON"] = GetUnitIdSuggestions;
        parameterProviders["SUMMON_POS"] = GetUnitIdSuggestions;
        parameterProviders["PROPSPAWN"] = GetPropIdSuggestions;
        parameterProviders["SUMMONNPC"] = GetSocialIdSuggestions;
        parameterProviders["SETCUSTOMSTAT"] = GetCustomStatSuggestions;
    }

    // 유닛 ID 추측 리스트 반환
    List<string> _cachedUnitIds;
    /// <summary>
    /// Collects the id of every loaded AvatarSpawnEntity once and reuses the list for this panel's
    /// lifetime. An empty first result is cached too, so entities loaded later are not added.
    /// FindObjectsOfTypeAll also returns loaded assets, not only scene objects.
    /// </summary>
    private List<string> GetUnitIdSuggestions()
    {
        if (_cachedUnitIds != null) return _cachedUnitIds;
        _cachedUnitIds = new List<string>();
        AvatarSpawnEntity[] avatars = Resources.FindObjectsOfTypeAll<AvatarSpawnEntity>();

        foreach (var avatar in avatars)
        {
            if (avatar != null && !string.IsNullOrEmpty(avatar.id))
            {
                _cachedUnitIds.Add(avatar.id);
            }
        }

        return _cachedUnitIds;
    }

    // 프롭 ID 추측 리스트 반환
    List<string> _cachedPropIds;
    /// <summary>
    /// Uses the same one-time caching as the unit list, but draws from PropDatabase.GetAll. It
    /// drops null entries and empty ids, since a null id would make the later StartsWith filter
    /// throw.
    /// </summary>
    private List<string> GetPropIdSuggestions()
    {
        if (_cachedPropIds != null) return _cachedPropIds;

        _cachedPropIds = new List<string>();
        PropEntity[] props = PropDatabase.GetAll().ToArray();

        foreach (var prop in props)
        {
            if (prop != null && !string.IsNullOrEmpty(prop.id))
            {
                _cachedPropIds.Add(prop.id);
            }
        }

        return _cachedPropIds;
    }
    
    // 소셜 ID 추측 리스트 반환
    List<string> _cachedSocialIds;
    /// <summary>
    /// Lists asset names rather than an id field, matching SUMMONNPC, which looks the NPC up with
    /// SocialIDDatabase.FindByName; the list is cached after the first call.
    /// </summary>
    private List<string> GetSocialIdSuggestions()
    {
        if (_cachedSocialIds != null) return _cachedSocialIds;
        _cachedSocialIds = new List<string>();
        SocialIDEntity[] socialIDs = Resources.FindObjectsOfTypeAll<SocialIDEntity>();

        foreach (var socialID in socialIDs)
        {
            if (socialID != null && !string.IsNullOrEmpty(socialID.name))
            {
                _cachedSocialIds.Add(socialID.name);
            }
        }

        return _cachedSocialIds;
    }
    
    // 커스텀 스탯 추측 리스트 반환
    List<string> _cachedCustomStats;
    /// <summary>
    /// Enum names of ECustomStat in declaration order, cached once; SETCUSTOMSTAT passes the chosen
    /// name as a string to AddCustomStat.
    /// </summary>
    private List<string> GetCustomStatSuggestions()
    {
        if (_cachedCustomStats != null) return _cachedCustomStats;
        _cachedCustomStats = new List<string>();
        foreach (var value in Enum.GetValues(typeof(ECustomStat)))
        {
            _cachedCustomStats.Add(value.ToString());
        }
        return _cachedCustomStats;
    }

    /// <summary>
    /// Rebuilds the suggestion state on every text change. A single token means command completion
    /// from commandDescriptions. Two or more tokens mean argument completion for the last token,
    /// but only when the first token has a parameter provider. Both the raw text and its
    /// layout-converted form are tested and the matches merged.
    /// </summary>
    private void OnCommandInputChanged(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            HideSuggestions();
            return;
        }

        // 입력된 문자열 분석 (공백으로 분리하여 명령어와 매개변수 구분)
        string[] parts = value.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        
        // 한글을 영자판으로 변환한 값도 준비
        string englishValue = ConvertKoreanToEnglish(value);
        // Spaces pass through both conversion steps unchanged and every other character stays
        // non-blank, so englishParts has the same number of tokens as parts and the indices line
        // up.
        string[] englishParts = englishValue.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        
        // 명령어 부분만 있는 경우 (매개변수 없음)
        if (parts.Length == 1)
        {
            // Empty entries are removed by the split, so "SUMMON " with a trailing space still
            // lands here. value.ToUpper() keeps that space and no key starts with "SUMMON ", so
            // the list stays hidden until the first character of the argument is typed.
            isShowingParameterSuggestions = false;
            currentCommand = "";
            currentParameterIndex = 0;
            
            // 명령어 설명에서 해당 명령어로 시작하는 것들만 필터링 (한글/영어 모두 검사)
            var filteredCommands = commandDescriptions.Keys
                .Where(cmd => cmd.StartsWith(value.ToUpper())) // 원본 입력
                .ToList();

            // 영어 변환된 값으로도 검색
            var englishFilteredCommands = commandDescriptions.Keys
                .Where(cmd => cmd.StartsWith(englishValue.ToUpper())) // 변환된 입력
                .ToList();

            // 두 결과를 합치고 중복 제거
            suggestions = filteredCommands.Union(englishFilteredCommands).ToList();
        }
        // 명령어 + 매개변수 부분이 있는 경우
        else if (parts.Length > 1)
        {
            // Upper-casing makes command lookup case-insensitive; argument matching below is made
            // case-insensitive by StringComparison instead.
            string command = parts[0].ToUpper();
            string englishCommand = englishParts[0].ToUpper();
            
            // 파라미터 제공자가 있는지 확인 (원본과 변환된 명령어 모두)
            if (parameterProviders.ContainsKey(command) || parameterProviders.ContainsKey(englishCommand))
            {
                // When both the raw and the converted token name a provider, the raw one wins.
                string actualCommand = parameterProviders.ContainsKey(command) ? command : englishCommand;
                currentCommand = actualCommand;
                // The last token is the one being completed: "summon_pos ab" gives index 1 and
                // "summon_pos ab 3" gives index 2.
                currentParameterIndex = parts.Length - 1; // 마지막 매개변수 인덱스
                
                // SUMMON_POS인 경우 첫 번째 매개변수(인덱스 1)까지만 추측 제공
                if (actualCommand == "SUMMON_POS" && currentParameterIndex > 1)
                {
                    // For SUMMON_POS only the unit ID at index 1 is completed; the X and Y
                    // coordinates get no list.
                    HideSuggestions();
                    return;
                }
                
                string paramPrefix = parts[currentParameterIndex];
                string englishParamPrefix = englishParts.Length > currentParameterIndex ? englishParts[currentParameterIndex] : "";
                
                // 매개변수 추측 리스트 가져오기 (원본과 변환된 입력 모두 검색)
                var allParamSuggestions = parameterProviders[actualCommand]();
                // The provider returns its cached list, so each keystroke only refilters. Matches
                // on the raw and the converted prefix are merged without duplicates, ignoring
                // case, so "ab", "AB" and "ㅁㅠ" all find an ID starting with "ab".
                var filteredParams = allParamSuggestions
                    .Where(id => id.StartsWith(paramPrefix, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                var englishFilteredParams = allParamSuggestions
                    .Where(id => id.StartsWith(englishParamPrefix, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                
                // 두 결과를 합침
                currentParameterSuggestions = filteredParams.Union(englishFilteredParams).ToList();
                
                // A non-empty result is shown in argument mode; an empty one falls through to
                // HideSuggestions below, so a previous list never lingers.
                if (currentParameterSuggestions.Count > 0)
                {
                    isShowingParameterSuggestions = true;
                    suggestions = currentParameterSuggestions;
                    ShowSuggestions();
                    return;
                }
            }
            
            // Covers commands without a provider as well as providers with no matching value.
            HideSuggestions();
            return;
        }

        // Reached only from the single-token branch. The Union there puts the raw matches first in
        // dictionary order and lists each command once, so "ADD" typed in Latin, which matches in
        // both forms, does not double every ADD command.
        if (suggestions.Count > 0)
        {
            isShowingParameterSuggestions = false;
            ShowSuggestions();
        }
        else
        {
            HideSuggestions();
        }
    }

    /// <summary>
    /// Replaces all rows with the first maxSuggestions entries of suggestions, resizes the box and
    /// shows it. Destroy only takes effect at the end of the frame, so childCount still includes
    /// the old rows here, and the height formula uses displayCount instead.
    /// </summary>
    private void ShowSuggestions()
    {
        // 기존 추측 항목들 제거
        foreach (Transform child in suggestionPanel.transform)
        {
            Destroy(child.gameObject);
        }

        // 최대 개수만큼만 표시 (스크롤바 없이)
        int displayCount = Mathf.Min(suggestions.Count, maxSuggestions);
        
        for (int i = 0; i < displayCount; i++)
        {
            CreateSuggestionItem(suggestions[i], i);
        }
        
        // 패널 높이 조정
        var layoutGroup = suggestionPanel.GetComponent<VerticalLayoutGroup>();
        var rectTransform = suggestionPanel.GetComponent<RectTransform>();
        // Height = rows × (20 + spacing) + top padding + bottom padding. With spacing -3.5 and
        // padding 0 and 7, six rows give 6 × 16.5 + 7 = 106 units and one row gives 23.5.
        rectTransform.sizeDelta = new Vector2(rectTransform.sizeDelta.x, displayCount * (20f + layoutGroup.spacing) + layoutGroup.padding.top + layoutGroup.padding.bottom);
        

        suggestionPanel.SetActive(true);
        // A new list starts with nothing highlighted, so Update ignores Enter until an arrow key
        // or Tab picks a row.
        selectedSuggestionIndex = -1;
    }

    /// <summary>
    /// Builds one row: a clear background Image that UpdateSuggestionSelection tints, plus a child
    /// TextMeshProUGUI that it recolours. That method finds them with GetComponent and
    /// GetComponentInChildren, so each row must keep the Image on itself and the text on a child.
    /// </summary>
    private void CreateSuggestionItem(string suggestion, int index)
    {
        var itemObj = new GameObject($"Suggestion_{index}", typeof(RectTransform));
        itemObj.transform.SetParent(suggestionPanel.transform);
        
        var rectTransform = itemObj.GetComponent<RectTransform>();
        rectTransform.anchorMin = Vector2.zero;
        rectTransform.anchorMax = Vector2.one;
        rectTransform.localScale = Vector3.one;
        
        // LayoutElement 추가
        var layoutElement = itemObj.AddComponent<LayoutElement>();
        // The height of 20 is the row height assumed by the panel height formula in
        // ShowSuggestions and by EnsureSelectedItemVisible.
        layoutElement.minHeight = 20f;
        layoutElement.minWidth = 250f;
        layoutElement.flexibleWidth = 1f;

        
        var background = itemObj.AddComponent<Image>();
        background.color = Color.clear;
        background.raycastTarget = false;

        var textObj = new GameObject("Text", typeof(RectTransform));
        textObj.transform.SetParent(itemObj.transform);
        
        var textRect = textObj.GetComponent<RectTransform>();
        textRect.anchorMin = Vector2.zero;
        textRect.anchorMax = Vector2.one;
        textRect.sizeDelta = Vector2.zero;
        textRect.anchoredPosition = Vector2.zero;
        textRect.localScale = Vector3.one;
        
        var tmpText = textObj.AddComponent<TextMeshProUGUI>();
        
        // 매개변수 추측일 때는 단순히 매개변수만 표시, 명령어 추측일 때만 설명 표시
        if (isShowingParameterSuggestions)
        {
            tmpText.text = suggestion;
        }
        else
        {
            // Command rows read their description from commandDescriptions by key. The flag is
            // false only for lists built from that dictionary's keys, so the lookup finds every
            // entry.
            tmpText.text = suggestion + " - " + commandDescriptions[suggestion];
        }
        
        tmpText.color = Color.white;
        tmpText.fontSize = 10f;
        tmpText.alignment = TextAlignmentOptions.MidlineLeft;
        tmpText.margin = new Vector4(4, 0, 4, 0);
        
        // overflowMode와 wrappingMode 설정 (텍스트 오버플로우 방지)
        tmpText.overflowMode = TextOverflowModes.Ellipsis;
        // Ellipsis with no wrapping keeps each entry on one line, cutting long descriptions short
        // instead of growing the row beyond 20 units.
        tmpText.textWrappingMode = TextWrappingModes.NoWrap;
        tmpText.raycastTarget = false;
    }

    /// <summary>
    /// Puts the highlighted entry into the field. In argument mode it swaps the token being
    /// completed for the value. In command mode it either types the command plus a space, when its
    /// description contains the 매개변수: marker, or runs the command at once.
    /// </summary>
    private void ApplySuggestion(string suggestion)
    {
        if (isShowingParameterSuggestions)
        {
            // 매개변수 추측을 사용 중인 경우
            string[] parts = command.text.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Tokens before currentParameterIndex are kept as typed and the suggestion replaces
            // the rest, so "SUMMON ab" with index 1 and suggestion "abc" becomes "SUMMON abc".
            // Repeated spaces in the original collapse to one.
            string newText = string.Join(" ", parts.Take(currentParameterIndex)) + " " + suggestion;

            // For SUMMON_POS a trailing space lets the X coordinate be typed next;
            // SimulateRightArrowPress moves the caret to the end one frame later.
            if (currentCommand == "SUMMON_POS" && currentParameterIndex == 1)
            {
                newText += " ";

                command.text = newText;
                command.ActivateInputField();

                StartCoroutine(SimulateRightArrowPress());

                return;
            }
            
            // SUMMON gets the same trailing space for its optional count, and SETCUSTOMSTAT below
            // gets one for its value.
            if (currentCommand == "SUMMON")
            {
                newText += " ";
                command.text = newText;
                command.ActivateInputField();
                
                StartCoroutine(SimulateRightArrowPress());
                return;
            }
            
            if (currentCommand == "SETCUSTOMSTAT")
            {
                newText += " ";
                command.text = newText;
                command.ActivateInputField();
                
                StartCoroutine(SimulateRightArrowPress());
                return;
            }
            
            // The remaining providers, PROPSPAWN and SUMMONNPC, read only parts[1], so no trailing
            // space is added.
            command.text = newText;
            command.ActivateInputField();
            
            StartCoroutine(SimulateRightArrowPress());
        }
        else
        {
            // 일반 명령어 추측인 경우
            if (commandDescriptions[suggestion].Contains("매개변수:"))
            {
                // 매개변수가 있는 명령어는 텍스트만 설정하고 포커스 유지
                command.text = suggestion + " ";
                // The text now ends in a space. When the field reports the change,
                // OnCommandInputChanged sees one token with a trailing space and hides the list
                // until an argument character arrives.
                command.ActivateInputField();
                
                StartCoroutine(SimulateRightArrowPress());
            }
            else
            {
                // 매개변수가 없는 명령어는 즉시 실행
                command.text = suggestion;
                // This path calls OnSubmitCommand directly and skips HandleCommandSubmit. It is
                // only taken for descriptions without the marker, so the guard there has nothing
                // to catch.
                OnSubmitCommand(suggestion);
                HideSuggestions();
            }
        }
    }

    /// <summary>
    /// Needs suggestionPanel, which OnOpened builds, and also drops any highlight.
    /// </summary>
    private void HideSuggestions()
    {
        suggestionPanel.SetActive(false);
        selectedSuggestionIndex = -1;
    }

    /// <summary>
    /// Keyboard handling runs only while the suggestion box is visible. It reads keys through the
    /// Input System's Keyboard.current, which is null when no keyboard is present. It dereferences
    /// suggestionPanel, so OnOpened must have run.
    /// </summary>
    private void Update()
    {
        if (!suggestionPanel.activeSelf) return;

        Keyboard keyboard = Keyboard.current;
        if (keyboard == null) return;

        // Bounds navigation: with 3 matches the highlight cycles through 0, 1 and 2; with 10
        // matches it stops at 5.
        int maxDisplayCount = Mathf.Min(suggestions.Count, maxSuggestions);
        bool needsUpdate = false;

        // Enter 키: 선택된 항목으로 자동완성
        if (keyboard.enterKey.wasPressedThisFrame && selectedSuggestionIndex >= 0)
        {
            // Enter applies only a highlighted row; with no highlight this branch is skipped.
            ApplySuggestion(suggestions[selectedSuggestionIndex]);
            return;
        }

        // 아래쪽 화살표: 다음 항목
        if (keyboard.downArrowKey.wasPressedThisFrame)
        {
            // Down from the last visible row wraps to 0, and from -1 (nothing chosen) it moves to
            // 0.
            if (selectedSuggestionIndex >= maxDisplayCount - 1)
                selectedSuggestionIndex = 0;
            else
                selectedSuggestionIndex++;
            needsUpdate = true;
        }
        // 위쪽 화살표: 이전 항목
        else if (keyboard.upArrowKey.wasPressedThisFrame)
        {
            // Up from -1 or 0 wraps to the last visible row, for example index 2 when three rows
            // are shown.
            if (selectedSuggestionIndex <= 0)
                selectedSuggestionIndex = maxDisplayCount - 1;
            else
                selectedSuggestionIndex--;
            needsUpdate = true;
        }
        // Tab 키: 다음 항목
        else if (keyboard.tabKey.wasPressedThisFrame)
        {
            // Shift + Tab: 이전 항목
            if (keyboard.shiftKey.isPressed)
            {
                // Shift+Tab steps back and Tab steps forward, with the same wrapping as the arrow
                // keys.
                if (selectedSuggestionIndex <= 0)
                    selectedSuggestionIndex = maxDisplayCount - 1;
                else
                    selectedSuggestionIndex--;
            }
            else
            {
                if (selectedSuggestionIndex >= maxDisplayCount - 1)
                    selectedSuggestionIndex = 0;
                else
                    selectedSuggestionIndex++;
            }
            needsUpdate = true;
        }
        // 그 외 키 입력시 포커스 재설정 (ctrl 입력 제외)
        else if (keyboard.anyKey.wasPressedThisFrame && !command.isFocused
                 && !keyboard.leftCtrlKey.isPressed && !keyboard.rightCtrlKey.isPressed)
        {
            // Any other key refocuses the field when it is not focused, for example after
            // navigation took focus away, so typing resumes; Ctrl held on either side is excluded.
            command.ActivateInputField();
        }

        if (needsUpdate)
        {
            UpdateSuggestionSelection();
            EnsureSelectedItemVisible();
            // Focus leaves the field while a row is highlighted, and the branch above restores it
            // on the next other key press; false asks it not to clear the text selection.
            command.DeactivateInputField(false);
        }
    }

    /// <summary>
    /// Tints the child whose position equals selectedSuggestionIndex and resets the rest, so row
    /// order must match the order of suggestions as created in ShowSuggestions.
    /// </summary>
    private void UpdateSuggestionSelection()
    {
        for (int i = 0; i < suggestionPanel.transform.childCount; i++)
        {
            var child = suggestionPanel.transform.GetChild(i);
            var text = child.GetComponentInChildren<TextMeshProUGUI>();
            var background = child.GetComponent<Image>();

            if (i == selectedSuggestionIndex)
            {
                background.color = new Color(1, 1, 1, 0.2f); // 선택된 항목 강조 표시
                text.color = Color.yellow; // 노란색으로 강조
            }
            else
            {
                background.color = Color.clear;
                text.color = Color.white;
            }
        }
    }
    
    /// <summary>
    /// Once the highlight index reaches maxSuggestions, sets the box's y position to minus the
    /// index times one row step (20 + spacing, or 16.5 with the default spacing); index 7 would
    /// give y = -115.5.
    /// </summary>
    private void EnsureSelectedItemVisible()
    {
        if (selectedSuggestionIndex < 0) return;
        
        // 스크롤바가 없으므로 선택된 항목이 보이지 않으면 패널을 스크롤
        var layoutGroup = suggestionPanel.GetComponent<VerticalLayoutGroup>();
        var rectTransform = suggestionPanel.GetComponent<RectTransform>();
        
        // 선택된 항목이 표시 가능한 개수를 벗어나면 패널을 조정
        if (selectedSuggestionIndex >= maxSuggestions)
        {
            // 선택된 항목이 잘 보이도록 패널 위치 조정
            float itemHeight = 20f + layoutGroup.spacing;
            float scrollOffset = -(selectedSuggestionIndex * itemHeight);
            rectTransform.anchoredPosition = new Vector2(rectTransform.anchoredPosition.x, scrollOffset);
        }
    }

    #endregion

    /// <summary>
    /// Removes the two listeners added in OnOpened, keeping registration balanced, and hides the
    /// suggestion box.
    /// </summary>
    public override void OnClosed()
    {
        base.OnClosed();
        command.onSubmit.RemoveListener(HandleCommandSubmit);
        command.onValueChanged.RemoveListener(OnCommandInputChanged);
        HideSuggestions();
    }

    /// <summary>
    /// Guards the one case that commandDescriptions marks as incomplete. A single token naming a
    /// command whose description contains the 매개변수: marker keeps the panel open and focused instead
    /// of running it. That dictionary's keys are upper case because lookups upper-case the token,
    /// so "addmoney" alone is held back while "addmoney 5" runs. Split(' ') keeps empty tokens, so
    /// "addmoney " yields two tokens and passes the guard.
    /// </summary>
    private void HandleCommandSubmit(string text)
    {
        Debug.Log("HandleCommandSubmit 호출됨: " + text);

        // 1. 입력을 공백 기준으로 분리
        string[] parts = text.Split(' ');
        
        // 2. 명령어(`parts[0]`)가 특정 조건을 만족하는지 확인
        if (parts.Length > 0 && commandDescriptions.ContainsKey(parts[0].ToUpper()) && 
            commandDescriptions[parts[0].ToUpper()].Contains("매개변수:") && parts.Length == 1)
        {
            // 매개변수가 필요하지만 누락됨 → 입력을 다시 유지
            command.ActivateInputField();
            return;
        }
        

        // 3. 특정 조건을 만족하지 않으면 기존 로직을 실행
        OnSubmitCommand(text);
    }

    /// <summary>
    /// Closes the panel, then splits the text on single spaces and dispatches on the upper-cased
    /// first token. Most cases read arguments by position without checking the count, so a missing
    /// one throws IndexOutOfRangeException and an unparsable number throws FormatException. A
    /// double space puts an empty token at that position. An unknown command matches no case and
    /// does nothing.
    /// </summary>
    private void OnSubmitCommand(string command)
    {
        // Because closing comes first, the panel is closed even when the command throws, and
        // commands that open other panels do so after this one has closed.
        Close();

        string[] parts = command.Split(' ');
        
        // Case labels are upper case, so commands match whatever case is typed.
        switch (parts[0].ToUpper())
        {
            // Commands absent from commandDescriptions, like this one, still run when typed in
            // full but never appear as suggestions.
            case "DEBUFFTEST":
                if (!playerUnitAvatar) break;
                playerUnitAvatar.ApplyDebuff(testDebuffPrefab, playerUnitAvatar);
                break;
            
            case "MIRACLE":
                // Runs only while the Mirror server is active, since the selector is spawned with
                // NetworkServer.Spawn; it also uses playerUnitAvatar for position and parent.
                if (!NetworkServer.active) break;
                PropEntity miracleEntity = PropDatabase.FindPropById("MiracleSelector");
                if (miracleEntity)
                {
                    var go = Instantiate(miracleEntity.propPrefab, playerUnitAvatar.transform.position, Quaternion.identity, playerUnitAvatar.transform.parent);
                    var miracleSelector = go.GetComponent<MiracleSelector2>();
                    // Unity's integer Random.Range excludes its upper bound, so the ID lies
                    // between int.MinValue and int.MaxValue - 1; it is set before
                    // NetworkServer.Spawn.
                    miracleSelector.SetRandomID(Random.Range(int.MinValue, int.MaxValue));
                    NetworkServer.Spawn(go);
                }
                break;
            
            case "ROOMINFO":
                // Flips the map viewer's room-info flag, so running the command twice restores the
                // previous value.
                UIManager.Instance.GetElement<UI_HUDMapViewer>().showRoomInfo = !UIManager.Instance.GetElement<UI_HUDMapViewer>().showRoomInfo;
                break;
            
            case "MULTI":
                UIManager.Instance.GetElement<UI_MultiplayerPanel>().Open();
                break;

            case "ADDPOTIONSTORAGE":
                playerUnitAvatar.Inventory.CmdAddPotionStorage();
                break;
         
            case "PASSIVE":
                UIManager.Instance.GetElement<UI_PassivePanel>().Open();
                break;
                
            case "PRESET":
                UIManager.Instance.GetElement<UI_PresetPanel>().Open();
                break;
            
            case "WEAPONENHANCEMENT":
                UIManager.Instance.GetElement<UI_WeaponEnhancementPanel>().Open();
                break;
            
            case "TAGBAN":
                UIManager.Instance.GetElement<UI_FruitSkewerPanel>().Open();
                break;
            
            case "TGM":
                // Decides by reading the current state: if life invincibility is applied it is
                // stopped, otherwise it is started, with a log line either way.
                if (playerUnitAvatar.IsLifeInvincibleApplied)
                {
                    GameLogWriter.Instance.WriteLog("God Mode Off", Color.white);
                    playerUnitAvatar.StopLifeInvincible();
                }
                else
                {
                    GameLogWriter.Instance.WriteLog("God Mode On", Color.white);
                    playerUnitAvatar.StartLifeInvincible();
                }
                break;
            
            case "ADDKEY":
                var keyStorage = playerUnitAvatar.GetComponent<KeyStorage>();
                if (!keyStorage) break;
                // parts[1] is the key ID; the key is added with the fixed "DEFAULT" string and an
                // empty LocalizedString.
                keyStorage.AddKey(parts[1], "DEFAULT", new LocalizedString(""));
                break;
            
            case "SUICIDE":
                // Builds a 10000-point Fall damage with no source objects and marks it
                // isSystemDamage before applying it to the player.
                var damage = DamageInstance.GetDamage(null, null, Vector3.zero, uint.MaxValue, 10000f, EDamageType.Fall, EDamageFromType.None);
                damage.isSystemDamage = true;
                playerUnitAvatar.ApplyDamage(damage);
                break;
            
            case "ADDSAPPHIRE":
                // Adds the argument to the current sapphire value through Networksapphire. It then
                // writes the value read back from sapphire to the "Sapphire" save key and saves.
                // With 100 sapphires, "ADDSAPPHIRE 50" stores 150, and a negative argument
                // subtracts.
                playerLocalDataStorage.Networksapphire = playerLocalDataStorage.sapphire + int.Parse(parts[1]);
                SaveManager.Current.SetInt("Sapphire", playerLocalDataStorage.sapphire);
                SaveManager.Save(true);
                break;
            
            case "COSTUME":
                UIManager.Instance.GetElement<UI_CostumePanel>().Open();
                break;
            
            case "EQUIPCOSTUME":
                string costumeId = parts[1];
                var muscle = CostumeDatabase.FindCostumeByID(costumeId);
                var skin = CostumeDatabase.FindDefaultCostumeSkin(costumeId);
                // Both the costume and its default skin must be found, otherwise nothing is
                // equipped.
                if (!muscle || !skin) break;
                playerUnitAvatar.EquipCostume(muscle.id, skin.skinID);
                break;
            
            case "UNLOCKCOSTUME":
                var unlockCostume = CostumeDatabase.FindCostumeByID(parts[1]);
                if (unlockCostume)
                {
                    // Searches the active loaded CostumeUnlockEntity objects for one whose
                    // unlockCostume is this costume; FirstOrDefault takes the first match, and a
                    // costume without such an object in the scene gets the error log below.
                    var unlockEntity = FindObjectsByType<CostumeUnlockEntity>(FindObjectsSortMode.None)
                        .FirstOrDefault(x => x.unlockCostume == unlockCostume);
                    if (unlockEntity)
                    {
                        if (unlockEntity.isUnlocked)
                        {
                            // 해제 상태를 강제로 변경하고
                            // 다시 해금 신호를 보냄
                            SaveManager.Current.SetBool("Costume_Unlocked_" + unlockCostume.id, false);
                        }
                        // Unlock runs whether or not the entity was unlocked before; the save flag
                        // reset above makes an already-unlocked costume go through it again.
                        unlockEntity.Unlock();
                        // Reads back CostumeDatabase.IsUnlocked so the log shows the resulting
                        // state rather than the intended one.
                        GameLogWriter.Instance.WriteLog(unlockCostume.id + "의 현재 상태: " + (CostumeDatabase.IsUnlocked(unlockCostume.id) ? "UNLOCK" : "LOCK"), Color.yellow);
                    }
                    else
                    {
                        GameLogWriter.Instance.WriteLog("코스튬 " + parts[1] + "의 UnlockEntity를 찾을 수 없습니다.", Color.red);
                    }
                }
                else
                {
                    GameLogWriter.Instance.WriteLog("코스튬 " + parts[1] + "을 찾을 수 없습니다.", Color.red);
                }
                break;
            
            case "UNLOCKCOSTUMEALL":
                // Runs the same reset-then-unlock sequence for every costume in CostumeDatabase.
                // Only costumes with a matching scene entity are counted; the others are skipped
                // without a log line.
                int costumeUnlocked = 0;
                foreach (var costumeEntity in CostumeDatabase.GetAll())
                {
                    if (costumeEntity == null || string.IsNullOrEmpty(costumeEntity.id)) continue;
                    
                    // The scene is searched again for each costume, so the cost grows with the
                    // number of costumes times the number of unlock entities.
                    var unlockEntity = FindObjectsByType<CostumeUnlockEntity>(FindObjectsSortMode.None)
                        .FirstOrDefault(x => x.unlockCostume == costumeEntity);
                    
                    if (unlockEntity)
                    {
                        if (unlockEntity.isUnlocked)
                        {
                            SaveManager.Current.SetBool("Costume_Unlocked_" + costumeEntity.id, false);
                        }
                        unlockEntity.Unlock();
                        costumeUnlocked++;
                    }
                }
                // Saves even when the count is 0.
                SaveManager.Save(true);
                GameLogWriter.Instance.WriteLog($"모든 코스튬을 언락했습니다. ({costumeUnlocked}개 언락)", Color.green);
                break;
            
            case "UNLOCKCOSTUMESKINALL":
                int skinUnlocked = 0;
                // Skins come from the "CostumeSkin" Resources folder. Free skins are skipped, and
                // only skins whose SkinPurchased_ flag was false are set and counted, so a second
                // run reports 0.
                var allCostumeSkins = Resources.LoadAll<CostumeSkinEntity>("CostumeSkin");
                foreach (var skinEntity in allCostumeSkins)
                {
                    if (skinEntity == null || string.IsNullOrEmpty(skinEntity.skinID)) continue;
                    
                    if (skinEntity.unlockType == CostumeSkinEntity.ECostumeUnlockType.Free) continue;
                    if (!SaveManager.Current.GetBool("SkinPurchased_" + skinEntity.skinID, false))
                    {
                        SaveManager.Current.SetBool("SkinPurchased_" + skinEntity.skinID, true);
                        skinUnlocked++;
                    }
                }
                SaveManager.Save(true);
                GameLogWriter.Instance.WriteLog($"모든 코스튬 외형을 해금했습니다. ({skinUnlocked}개 해금)", Color.green);
                break;
            
            // Locks a costume in ordered steps. It removes and destroys the current scene unlock
            // entity, clears the Costume_Unlocked_ flag and calls CostumeDatabase.LockCostume. It
            // then instantiates a fresh unlock entity from CostumeDatabase.GetAllUnlockEntities,
            // aims it at the player's PlayerSpawner and registers it in CombatManager.unlockables.
            case "LOCKCOSTUME":
                var lockCostume = CostumeDatabase.FindCostumeByID(parts[1]);
                if (lockCostume)
                {
                    // The player check comes before any change, because the replacement entity is
                    // targeted at the player's PlayerSpawner.
                    if (!playerUnitAvatar)
                    {
                        GameLogWriter.Instance.WriteLog("플레이어가 존재하지 않습니다.", Color.red);
                        break;
                    }

                    var currentUnlockEntity = FindObjectsByType<CostumeUnlockEntity>(FindObjectsSortMode.None)
                        .FirstOrDefault(x => x.unlockCostume == lockCostume);
                    if (currentUnlockEntity)
                    {
                        // Removing the entity from unlockables before Destroy keeps the list from
                        // holding a destroyed object.
                        if (CombatManager.Instance.unlockables.Contains(currentUnlockEntity))
                        {
                            CombatManager.Instance.unlockables.Remove(currentUnlockEntity);
                        }
                        Destroy(currentUnlockEntity.gameObject);
                    }
                    
                    SaveManager.Current.SetBool("Costume_Unlocked_" + lockCostume.id, false);
                    CostumeDatabase.LockCostume(lockCostume.id);
                    
                    var prefabUnlockEntity = CostumeDatabase.GetAllUnlockEntities()
                        .FirstOrDefault(x => x.unlockCostume == lockCostume);
                    if (prefabUnlockEntity)
                    {
                        var newUnlockEntity = Instantiate(prefabUnlockEntity);
                        newUnlockEntity.SetTarget(playerUnitAvatar.GetComponent<PlayerSpawner>());
                        CombatManager.Instance.unlockables.Add(newUnlockEntity);
                        GameLogWriter.Instance.WriteLog(lockCostume.id + "의 잠금처리 및 UnlockEntity 재생성 완료", Color.white);
                    }
                    else
                    {
                        GameLogWriter.Instance.WriteLog(lockCostume.id + "의 UnlockEntity 프리팹을 찾을 수 없습니다.", Color.red);
                    }
                    
                    GameLogWriter.Instance.WriteLog(lockCostume.id + "의 현재 상태: " + (CostumeDatabase.IsUnlocked(lockCostume.id) ? "UNLOCK" : "LOCK"), Color.yellow);
                }
                else
                {
                    GameLogWriter.Instance.WriteLog("코스튬 " + parts[1] + "을 찾을 수 없습니다.", Color.red);
                }
                break;
            
            case "CONNECT":
                // parts[1] is passed unchanged to SteamInvitation.ConnectToOtherHost.
                SteamInvitation.ConnectToOtherHost(parts[1]);
                break;
            
            case "GOTOHOSTTOWN":
                var steamManager = SingletonObject.Find("SteamManager");
                // Needs the SteamManager singleton, a LobbyManager on it and an active lobby; if
                // any one is missing the command ends silently.
                if (!steamManager || !steamManager.TryGetComponent(out LobbyManager lobbyManager) || !lobbyManager.HasLobby) break;
                var lobbyData = lobbyManager.Lobby;
                // Skipped for the lobby owner; any other member connects using the owner's user id
                // converted to a string.
                if (lobbyData.IsOwner) break;
                var ownerData = lobbyData.Owner;
                SteamInvitation.ConnectToOtherHost(ownerData.user.id.ToString());
                break;
            
            case "GOTOMYTOWN":
                // Skipped while this game is hosting (NetworkServer.active); otherwise it connects
                // with "localhost" as the host.
                if (NetworkServer.active) break;
                SteamInvitation.ConnectToOtherHost("localhost");
                break;
            
            case "WORLDMAP":
                UIManager.Instance.GetElement<UI_NewWorldMapPanel>().SetMoveSound(-1);
                // The move sound and openedForCheating are set before Open, so the panel opens
                // with them in place.
                UIManager.Instance.GetElement<UI_NewWorldMapPanel>().openedForCheating = true;
                UIManager.Instance.GetElement<UI_NewWorldMapPanel>().Open();
                break;
            
            case "DISTORTION":
                GameCamera.Instance.radialDistortion.Play(playerUnitAvatar.transform.position, RadialDistortion.Type.Weak);
                break;
            
            case "GLITCH":
                GameCamera.Instance.glitch.Play(0);
                break;
            
            case "SUMMON":
                var unitPrefab = AvatarSpawnDatabase.Find(parts[1]);
                if (!unitPrefab) break;
                // The optional third token is a count that defaults to 1; "SUMMON id 3" starts
                // three independent placement coroutines.
                int count = parts.Length > 2 ? int.Parse(parts[2]) : 1;
                for (int i = 0; i < count; i++)
                {
                    // Started on DungeonManager.Instance rather than on this panel, which was
                    // closed at the top of this method, so the coroutine's lifetime follows the
                    // dungeon manager.
                    DungeonManager.Instance.StartCoroutine(SummonUnit(unitPrefab));
                }
                break;
                
            case "SUMMON_POS":
                var unitPrefab2 = AvatarSpawnDatabase.Find(parts[1]);
                if (!unitPrefab2) break;
                // X and Y are read with float.Parse, which follows the current culture's decimal
                // separator, and both must be present.
                DungeonManager.Instance.StartCoroutine(SummonUnitPos(unitPrefab2, new Vector3(float.Parse(parts[2]), float.Parse(parts[3]))));
                break;
            
            case "WARNINGTEST":
                // Needs at least a shape and a size; with fewer tokens it logs the usage text and
                // stops.
                if (parts.Length < 3)
                {
                    GameLogWriter.Instance.WriteLog("사용법: WARNINGTEST <ellipse/circle/diamond/donut/rectangle/pacman> <크기> [추가인자]" +
                        "\n  ellipse/diamond/rectangle <가로> [세로] | circle <반지름> | donut <반지름> [내부비율] | pacman <반지름> [입방향°] [입벌림°]", Color.yellow);
                    break;
                }
                float size = float.Parse(parts[2]);
                AoeWarningShape shape;
                // Shape names are matched in lower case. The optional fourth token is the height
                // for ellipse, diamond and rectangle (default: the size) or the inner ratio for
                // donut (default 0.5). Pacman takes fourth and fifth tokens with defaults 0 and
                // 90. "WARNINGTEST donut 4" builds Donut(4, 0.5).
                switch (parts[1].ToLowerInvariant())
                {
                    case "ellipse":   shape = new Ellipse(size, parts.Length > 3 ? float.Parse(parts[3]) : size); break;
                    case "circle":    shape = new Circle(size); break;
                    case "diamond":   shape = new Diamond(size, parts.Length > 3 ? float.Parse(parts[3]) : size); break;
                    case "rectangle": shape = new Rectangle(size, parts.Length > 3 ? float.Parse(parts[3]) : size); break;
                    case "donut":     shape = new Donut(size, parts.Length > 3 ? float.Parse(parts[3]) : 0.5f); break;
                    case "pacman":    shape = new Pacman(size, parts.Length > 3 ? float.Parse(parts[3]) : 0f,
                                          parts.Length > 4 ? float.Parse(parts[4]) : 90f); break;
                    default:
                        GameLogWriter.Instance.WriteLog("알 수 없는 형태: " + parts[1], Color.red);
                        shape = null;
                        break;
                }
                // An unknown shape leaves shape null after its log line, which ends the command
                // here.
                if (shape == null) break;

                // 플레이어 위치에 표시
                Vector3 origin = playerUnitAvatar ? playerUnitAvatar.transform.position : Vector3.zero;
                // Drawn at the player's position, or at the world origin when no player is
                // connected.
                AOEWarningFactory.CreateAoe_Procedural(shape, origin, 2, 0f);
                break;

            case "SUMMONNPC":
                // Looked up by asset name, the same names that GetSocialIdSuggestions offers.
                var socialID = SocialIDDatabase.FindByName(parts[1]);
                if (!socialID) break;
                DungeonManager.Instance.StartCoroutine(SummonNPC(socialID));
                break;
                
            case "TREESHOP":
                UIManager.Instance.GetElement<UI_TreeShopPanel>().Open();
                break;
            
            case "TUTORIALCLEAR":
                SoundManager.Instance.StopBGM();
                SaveManager.Current.SetBool("TutorialClear", true);
                // The BGM stops and the TutorialClear flag is set in every case; ClearGame runs
                // only when the player's ClearCount is 0.
                if (playerUnitAvatar.ClearCount != 0) break;
                playerUnitAvatar.ClearGame();
                break;
            
            case "SETLANGUAGE":
                // The option is stored only when OptionsBinding exists, but the language loads
                // either way.
                if (OptionsBinding.Instance)
                {
                    OptionsBinding.Instance.Options.SetString("GamePlayLanguage", parts[1]);
                }
                LocalizationManager.Instance.LoadLanguage(parts[1]);
                break;
                
            case "CHANGEFONT":
                LocalizationManager.Instance.ChangeFont(parts[1], parts[2]);
                break;
            
            case "SETRESOLUTION":
                // Width, height and the full-screen flag are all required; bool.Parse accepts
                // "true" or "false" in any letter case.
                Screen.SetResolution(int.Parse(parts[1]), int.Parse(parts[2]), bool.Parse(parts[3]));
                break;
            
            case "SETSWITCH":
                // The state token goes through bool.Parse, so it must be true or false.
                SwitchManager.SetSwitch(parts[1], bool.Parse(parts[2]));
                break;
            
            case "SETDESTINYSWITCH":
                // Same parsing as SETSWITCH, but for destiny switches, with true passed as the
                // third argument.
                SwitchManager.SetDestinySwitch(parts[1], bool.Parse(parts[2]), true);
                break;

			case "RUNSCRIPT":
			case "MS":
                // 두 번째 토큰부터가 미니스크립트들이다
                int split = command.IndexOf(' ');
                // The script is everything after the first space of the original text, not of
                // parts, so spaces inside the script survive; a bare "ms" has no space and only
                // prints the usage.
                if (split < 0)
                {
                    GameLogWriter.Instance.WriteLog("사용법: ms <미니스크립트>   (여러 문장은 ; 로 구분)", Color.yellow);
                    break;
                }
                // Semicolons become line breaks and only the ends are trimmed, so "ms a=1; print
                // a" runs "a=1" and " print a" as two lines.
                string scriptBlob = command.Substring(split + 1).Replace(";", "\n").Trim();

                // Script errors are caught and logged here, unlike the parse errors of the other
                // cases, which propagate out of this method.
                try
                {
                    MiniscriptUtility.RunScript(scriptBlob);
                    GameLogWriter.Instance.WriteLog("[MiniScript] 실행 완료", Color.cyan);
                }
                catch (Exception ex)
                {
                    GameLogWriter.Instance.WriteLog("[MiniScript] 오류: " + ex.Message, Color.red);
                }
                break;
            
            case "STUN":
                playerUnitAvatar.StartStun(2);
                break;
            
            case "TELEPORT":
                UIManager.Instance.GetElement<UI_TeleportPanel>().Open();
                break;
            
            case "ABILITY":
                UIManager.Instance.GetElement<UI_AbilityPanel>().Open();
                UIManager.Instance.GetElement<UI_StatsPanel>().ControlCombine(UIManager.Instance.GetElement<UI_AbilityPanel>());
                UIManager.Instance.GetElement<UI_StatsPanel>().Open();
                break;
            
            case "ITEMBOX":
                UIManager.Instance.GetElement<UI_ItemBoxPanel>().Open();
                break;
            
            case "DESTINYBOOK":
                UIManager.Instance.GetElement<UI_DestinyBookPanel>().Open();
                break;
            
            case "HARDMODE":
                UIManager.Instance.GetElement<UI_HardModePanel>().Open();
                break;
            
            case "HARDMODEREWARDUNLOCK":
                if (!playerUnitAvatar)
                {
                    GameLogWriter.Instance.WriteLog("플레이어가 존재하지 않습니다.", Color.red);
                    break;
                }
                
                // Received rewards are stored as one comma-separated string of reward guids. An
                // empty string gives an empty list, because splitting it would give one empty
                // entry.
                string receivedRewardsStr = SaveManager.Current.GetString("HardModeReceivedReward", "");
                List<string> receivedRewards;
                if (string.IsNullOrEmpty(receivedRewardsStr))
                {
                    receivedRewards = new List<string>();
                }
                else
                {
                    receivedRewards = receivedRewardsStr.Split(',').ToList();
                }
                
                var rewards = HardModeDatebase.FindAllReward();
                int unlockedCount = 0;
                
                foreach (var reward in rewards)
                {
                    // Only PassivePoint rewards not yet received are claimed. Each one goes
                    // through CmdReceiveHardModeReward and is added to the list, so a guid
                    // returned twice by FindAllReward is claimed once.
                    if (!receivedRewards.Contains(reward.guid) && reward.rewardType == EHardModeRewardType.PassivePoint)
                    {
                        playerUnitAvatar.CmdReceiveHardModeReward(reward.guid);
                        receivedRewards.Add(reward.guid);
                        unlockedCount++;
                    }
                }
                
                if (unlockedCount > 0)
                {
                    // Joins the list back with commas, so "a,b" plus a newly claimed "c" is stored
                    // as "a,b,c"; nothing is written or saved when no reward was claimed.
                    StringBuilder sb = new StringBuilder();
                    bool isFirst = true;
                    foreach (string reward in receivedRewards)
                    {
                        if (!isFirst) sb.Append(",");
                        sb.Append(reward);
                        isFirst = false;
                    }
                    SaveManager.Current.SetString("HardModeReceivedReward", sb.ToString());
                    SaveManager.Save(true);
                    GameLogWriter.Instance.WriteLog($"하드모드 보상 패시브 포인트를 모두 해금했습니다. ({unlockedCount}개 해금)", Color.green);
                }
                else
                {
                    GameLogWriter.Instance.WriteLog("해금할 하드모드 보상이 없습니다.", Color.yellow);
                }
                break;

            case "SKIPPROLOGUE":
                // Does nothing if the floor is not found; otherwise moves the player to its
                // STARTINGPOINT as a stairs move with scene units synced.
                var floorData = DungeonManager.Instance.FindFloorByName("TheRabbittownPrologue2");
                if (floorData == null) break;
                DungeonManager.Instance.MoveFloor(playerUnitAvatar, floorData.guid, "STARTINGPOINT", isStairsMove: true, syncSceneUnits: true);
                break;
            
            case "ADDEXP":
                LevelController levelController = playerUnitAvatar.GetComponent<LevelController>();
                if (!levelController) break;
                levelController.AddExp(int.Parse(parts[1]));
                break;
            
            case "ADDITEM":
                // A new System.Random is passed to the instance-ID generator on every call. The
                // quantity is cast to sbyte, so in the default unchecked context 200 becomes -56;
                // values must stay in -128..127 to mean what was typed.
                playerUnitAvatar.Inventory.AddItem(new ItemMetadata(
                    ItemDatabase.GenerateInstanceID(new System.Random()),
                    int.Parse(parts[1]),
                    (sbyte)int.Parse(parts[2])));
                break;
            
            case "ADDWEAPON":
                var weaponController = playerUnitAvatar.GetComponent<WeaponControllerSimple>();
                if (!weaponController) break;
                // Equips the weapon ID directly; nothing happens if the player has no
                // WeaponControllerSimple.
                weaponController.EquipWeapon(false, int.Parse(parts[1]));
                break;
            
            case "UNEQUIPWEAPON":
                var weaponController2 = playerUnitAvatar.GetComponent<WeaponControllerSimple>();
                if (!weaponController2) break;
                weaponController2.UnequipWeapon();
                break;
            
            case "ADDMONEY":
                playerUnitAvatar.AddMoney(int.Parse(parts[1]));
                break;
            
            case "IDENTIFICATION":
                UIManager.Instance.GetElement<UI_CharacterStatusPanel>().Open();
                UIManager.Instance.GetElement<UI_CharacterStatusPanel>().SetInventoryMode(UI_CharacterStatusPanel.EInventoryMode.Identification);
                break;
            
            case "ENCHANT":
                UIManager.Instance.GetElement<UI_CharacterStatusPanel>().Open();
                UIManager.Instance.GetElement<UI_CharacterStatusPanel>().SetInventoryMode(UI_CharacterStatusPanel.EInventoryMode.Enchant);
                break;
            
            case "SAVE":
                SaveManager.Save(true);
                break;
            
            case "ADDDICE":
                playerUnitAvatar.AddDice(int.Parse(parts[1]));
                break;

            case "ADDMAXDICE":
                playerUnitAvatar.AddMaxDice(int.Parse(parts[1]));
                break;

            case "HIDEUI":
                UIManager.Instance.Hide();
                break;
            
            case "SHOWUI":
                UIManager.Instance.Show();
                break;
            
            case "SNARE_START":
                playerUnitAvatar.StartSnare(true);
                break;
            
            case "SNARE_STOP":
                playerUnitAvatar.StopSnare(true);
                break;
            
            case "ADDINVENTORYSTORAGE":
                // short.Parse throws OverflowException outside -32768..32767.
                playerUnitAvatar.Inventory.AddStorage(short.Parse(parts[1]));
                break;
            
            case "REVIVE":
                string reviverParam = parts[1];
                // Walks the server's connection list, which is empty on a client that is not
                // hosting, so nothing happens there. The argument is compared with each
                // PlayerSpawner's currentPlayerIdx as text, so "1" matches index 1.
                foreach (var connection in NetworkServer.connections.Values)
                {
                    var spawner = connection.identity.GetComponent<PlayerSpawner>();
                    if (spawner && spawner.currentPlayerIdx.ToString() == reviverParam)
                    {
                        // Revives the matched player with hit points equal to their MaxHp.
                        spawner.PlayerAvatar.Revive(spawner.PlayerAvatar.MaxHp);
                    }
                }
                break;
            
            case "DAMAGE":
                string damagerParam = parts[1];
                foreach (var connection in NetworkServer.connections.Values)
                {
                    var spawner = connection.identity.GetComponent<PlayerSpawner>();
                    if (spawner && spawner.currentPlayerIdx.ToString() == damagerParam)
                    {
                        // Deals 1 point of Slice damage with no source, matching players the same
                        // way as REVIVE.
                        spawner.PlayerAvatar.ApplyDamage(DamageInstance.GetDamage(null, null, Vector3.zero, uint.MaxValue, 1, EDamageType.Slice, EDamageFromType.None));
                    }
                }
                break;
            
            case "SETCUSTOMSTAT":
                // parts[1] is the stat name and parts[2] an integer passed with it to
                // AddCustomStat.
                playerUnitAvatar.AddCustomStat(parts[1], int.Parse(parts[2]));
                break;
            
            case "READY":
                var steamManager2 = SingletonObject.Find("SteamManager");
                if (!steamManager2 || !steamManager2.TryGetComponent(out LobbyManager lobbyManager2) || !lobbyManager2.HasLobby) break;
                var lobbyData2 = lobbyManager2.Lobby;
                // Needs the SteamManager's LobbyManager with an active lobby, then sets IsReady on
                // the lobby data.
                lobbyData2.IsReady = true;
                break;
            
            case "CLEARSTEAMCLOUD":
                // Requires the SteamManager singleton, an initialized App and an enabled remote
                // storage client, otherwise it stops silently; it then deletes each file that
                // GetFiles lists, by name.
                if (!SingletonObject.Find("SteamManager") || !App.Initialized || !RemoteStorage.Client.IsEnabled) break;
                var files = RemoteStorage.Client.GetFiles();
                for (int i = 0; i < files.Length; i++)
                {
                    RemoteStorage.Client.FileDelete(files[i].name);
                }
                Debug.Log("Steam Cloud Cleared");
                break;
            
            case "ADDPASSIVEPOINT":
                if (!playerUnitAvatar) break;
                int amount = int.Parse(parts[1]);
                // Adds the argument to the maximum passive points through NetworkmaxPassivePoint;
                // a negative amount lowers it.
                playerUnitAvatar.NetworkmaxPassivePoint += amount;
                GameLogWriter.Instance.WriteLog($"패시브 포인트 {amount}개 추가됨", Color.white);
                break;

            case "POCKETDIMENSIONSHOP":
                // Server only; does nothing if the PocketDimensionShop floor is missing, otherwise
                // calls MoveTogether with its guid and the FLOORSTARTING point.
                if (!NetworkServer.active) break;
                FloorData shopFloor = DungeonManager.Instance.FindFloorByName("PocketDimensionShop");
                if (shopFloor == null) break;
                DungeonManager.Instance.MoveTogether(shopFloor.guid, "FLOORSTARTING");
                break;
            
            case "UNLOCKPOCKETDIMENSIONSHOPITEM":
                if (!playerUnitAvatar)
                {
                    GameLogWriter.Instance.WriteLog("플레이어가 존재하지 않습니다.", Color.red);
                    break;
                }
                if (!playerLocalDataStorage)
                {
                    GameLogWriter.Instance.WriteLog("플레이어 로컬 데이터 저장소가 존재하지 않습니다.", Color.red);
                    break;
                }
                
                var allPocketItems = ItemDatabase.GetAllPocketDimensionItems();
                int unlockedPocketCount = 0;
                
                foreach (var item in allPocketItems)
                {
                    if (item == null) continue;
                    // Items whose PocketDimension_Item_<id>_Buy count is already above 0 are
                    // skipped, so a second run unlocks nothing.
                    if (SaveManager.Current.GetInt($"PocketDimension_Item_{item.id}_Buy", 0) > 0) continue;
                    // Each item is purchased without acquiring it, then its buy count is written
                    // directly as 1.
                    playerLocalDataStorage.PurchasePocketDimensionItem(item.id, acquireItem: false);
                    SaveManager.Current.SetInt($"PocketDimension_Item_{item.id}_Buy", 1);
                    unlockedPocketCount++;
                }
                // The storage is written into the save and the save flushed only when something
                // changed.
                if (unlockedPocketCount > 0)
                {
                    playerLocalDataStorage.SavePocketDimensionItem(SaveManager.Current);
                    SaveManager.Save(true);
                    GameLogWriter.Instance.WriteLog($"아공간 상점 아이템을 모두 해금했습니다. ({unlockedPocketCount}개 해금)", Color.green);
                }
                else
                {
                    GameLogWriter.Instance.WriteLog("해금할 아공간 상점 아이템이 없습니다.", Color.yellow);
                }
                break;
            
            case "UNLOCKBOSSITEM":
                if (!playerUnitAvatar)
                {
                    GameLogWriter.Instance.WriteLog("플레이어가 존재하지 않습니다.", Color.red);
                    break;
                }
                PlayerSpawner bossPlayerSpawner = playerUnitAvatar.GetComponent<PlayerSpawner>();
                if (!bossPlayerSpawner)
                {
                    GameLogWriter.Instance.WriteLog("PlayerSpawner를 찾을 수 없습니다.", Color.red);
                    break;
                }
                var bossStorage = bossPlayerSpawner.GetComponent<TreeShopItemStorage>();
                if (!bossStorage)
                {
                    GameLogWriter.Instance.WriteLog("TreeShopItemStorage를 찾을 수 없습니다.", Color.red);
                    break;
                }
                
                // Each ID in this fixed list must exist, be enabled, be below its maxQuantity of
                // purchases and pass CanBuyItem before BuyItem runs; items already at their
                // maximum are skipped and not counted.
                int[] bossItemIds = { 2000, 2001, 2002, 2003, 2004, 2005, 2006, 2007, 2008 };
                int unlockedBossCount = 0;
                
                foreach (var itemId in bossItemIds)
                {
                    var itemEntity = TreeShopItemDatabase.FindById(itemId);
                    if (itemEntity == null) continue;
                    if (!itemEntity.isEnabled) continue;
                    if (SaveManager.Current.GetInt($"TreeShopItem_{itemEntity.id}_PurchasedCount", 0) >= itemEntity.maxQuantity) continue;
                    if (!bossStorage.CanBuyItem(itemEntity)) continue;
                    bossStorage.BuyItem(itemEntity.id);
                    unlockedBossCount++;
                }
                if (unlockedBossCount > 0)
                {
                    SaveManager.Save(true);
                    GameLogWriter.Instance.WriteLog($"보스 아이템을 모두 해금했습니다. ({unlockedBossCount}개 해금)", Color.green);
                }
                else
                {
                    GameLogWriter.Instance.WriteLog("해금할 보스 아이템이 없습니다.", Color.yellow);
                }
                break;
            
            case "UNLOCKTREESHOPITEMALL":
                if (!playerUnitAvatar)
                {
                    GameLogWriter.Instance.WriteLog("플레이어가 존재하지 않습니다.", Color.red);
                    break;
                }
                PlayerSpawner playerSpawnerForItems = playerUnitAvatar.GetComponent<PlayerSpawner>();
                if (!playerSpawnerForItems)
                {
                    GameLogWriter.Instance.WriteLog("PlayerSpawner를 찾을 수 없습니다.", Color.red);
                    break;
                }
                var treeShopItemStorage = playerSpawnerForItems.GetComponent<TreeShopItemStorage>();
                if (!treeShopItemStorage)
                {
                    GameLogWriter.Instance.WriteLog("TreeShopItemStorage를 찾을 수 없습니다.", Color.red);
                    break;
                }
                
                // NewCharm_Boss(2000-2008)를 제외한 모든 TreeShopItemEntity의 ID
                int[] excludedItems = { 2000, 2001, 2002, 2003, 2004, 2005, 2006, 2007, 2008 };
                // IDs unknown to TreeShopItemDatabase.FindById are skipped; every remaining item
                // goes through the same exists, enabled, below-max and CanBuyItem checks as
                // UNLOCKBOSSITEM.
                int[] treeShopItemIds = { 
                    0, 1, 2, 3, 4, 5, 6, 7, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18,
                    300, 301, 302, 303, 304, 305, 306, 307, 308, 309, 310, 311, 312, 313,
                    1000, 1001, 1002, 1003, 1004, 1005, 1006, 3000
                };
                int unlockedItemCount = 0;
                
                foreach (var itemId in treeShopItemIds)
                {
                    // 제외할 아이템인지 확인
                    bool isExcluded = false;
                    // Linear check against the exclusion list; a listed ID is skipped before any
                    // lookup.
                    foreach (var excludedId in excludedItems)
                    {
                        if (itemId == excludedId)
                        {
                            isExcluded = true;
                            break;
                        }
                    }
                    if (isExcluded) continue;
                    
                    var itemEntity = TreeShopItemDatabase.FindById(itemId);
                    if (itemEntity == null) continue;
                    if (!itemEntity.isEnabled) continue;
                    if (SaveManager.Current.GetInt($"TreeShopItem_{itemEntity.id}_PurchasedCount", 0) >= itemEntity.maxQuantity) continue;
                    if (!treeShopItemStorage.CanBuyItem(itemEntity)) continue;
                    treeShopItemStorage.BuyItem(itemEntity.id);
                    unlockedItemCount++;
                }
                if (unlockedItemCount > 0)
                {
                    SaveManager.Save(true);
                    GameLogWriter.Instance.WriteLog($"모든 트리샵 아이템을 해금했습니다. ({unlockedItemCount}개 해금)", Color.green);
                }
                else
                {
                    GameLogWriter.Instance.WriteLog("해금할 트리샵 아이템이 없습니다.", Color.yellow);
                }
                break;
            
            case "LOCKTREESHOPITEM":
                string treeShopItemIdStr = parts[1];
                // A non-numeric or negative ID ends the command without a log line.
                if (!int.TryParse(treeShopItemIdStr, out int treeShopItemId) || treeShopItemId < 0)
                {
                    break;
                }
                
                var itemEntityToReduce = TreeShopItemDatabase.FindById(treeShopItemId);
                if (itemEntityToReduce == null)
                {
                    GameLogWriter.Instance.WriteLog($"트리샵 아이템 ID {treeShopItemId}를 찾을 수 없습니다.", Color.red);
                    break;
                }
                
                // When the stored purchase count is above 0 it is lowered by one, so 3 becomes 2;
                // a count of 0 is left alone and logged as not purchased.
                if (SaveManager.Current.GetInt("TreeShopItem_" + treeShopItemIdStr + "_PurchasedCount", 0) > 0)
                {
                    int newCount = SaveManager.Current.GetInt($"TreeShopItem_{treeShopItemId}_PurchasedCount", 0) - 1;
                    SaveManager.Current.SetInt($"TreeShopItem_{treeShopItemId}_PurchasedCount", newCount);
                    SaveManager.Save(true);
                    GameLogWriter.Instance.WriteLog($"트리샵 아이템 ID {treeShopItemId}를 1개 감소시켰습니다. ({newCount}개 남음)", Color.green);
                }
                else
                {
                    GameLogWriter.Instance.WriteLog($"트리샵 아이템 ID {treeShopItemId}는 아직 구매하지 않았습니다.", Color.red);
                }
                break;

            case "SAVEBACKUP":
                // Needs a bound save name, since SaveManager.Binded is the base of both file
                // names.
                if (string.IsNullOrEmpty(SaveManager.Binded))
                {
                    GameLogWriter.Instance.WriteLog("세이브 파일이 바인딩되지 않았습니다.", Color.red);
                    break;
                }
                
                try
                {
                    string getType = SaveManager.Binded;
                    string saveDirectory = SaveData.CommonPath;
                    string getAddress = ".sav";
                    
                    // 타임스탬프 생성
                    string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                    // The timestamp uses a year-month-day_hour-minute-second pattern, so backups
                    // taken in different seconds get different names that sort by time.
                    string backupNameSave = $"backup_{timestamp}_DEVCOMMAND";
                    
                    // SaveData 파일 백업
                    string saveDataPath = Path.Combine(saveDirectory, getType + getAddress);
                    // Names are built by plain concatenation. For a bound name B, "B.sav" is
                    // copied to "Bbackup_<timestamp>_DEVCOMMAND.sav" and "BTMP.sav" to
                    // "BTMPbackup_<timestamp>_DEVCOMMAND.sav", all in SaveData.CommonPath.
                    string saveDataBackupPath = Path.Combine(saveDirectory, getType + backupNameSave + getAddress);
                    
                    // TMP 파일 백업
                    string tmpFilePath = Path.Combine(saveDirectory, getType + "TMP" + getAddress);
                    string tmpBackupPath = Path.Combine(saveDirectory, getType + "TMP" + backupNameSave + getAddress);
                    
                    int backupCount = 0;
                    
                    // SaveData 백업
                    if (File.Exists(saveDataPath))
                    {
                        // Overwrite is true, so a second backup within the same second replaces
                        // the first.
                        File.Copy(saveDataPath, saveDataBackupPath, true);
                        backupCount++;
                        GameLogWriter.Instance.WriteLog($"세이브 파일 백업 완료: {Path.GetFileName(saveDataBackupPath)}", Color.green);
                    }
                    else
                    {
                        GameLogWriter.Instance.WriteLog($"세이브 파일을 찾을 수 없습니다: {saveDataPath}", Color.yellow);
                    }
                    
                    // TMP 파일 백업
                    if (File.Exists(tmpFilePath))
                    {
                        File.Copy(tmpFilePath, tmpBackupPath, true);
                        backupCount++;
                        GameLogWriter.Instance.WriteLog($"TMP 파일 백업 완료: {Path.GetFileName(tmpBackupPath)}", Color.green);
                    }
                    else
                    {
                        GameLogWriter.Instance.WriteLog($"TMP 파일을 찾을 수 없습니다: {tmpFilePath}", Color.yellow);
                    }
                    
                    if (backupCount > 0)
                    {
                        GameLogWriter.Instance.WriteLog($"백업 완료: {backupCount}개 파일 백업됨", Color.green);
                    }
                    else
                    {
                        GameLogWriter.Instance.WriteLog("백업할 파일이 없습니다.", Color.yellow);
                    }
                }
                catch (System.Exception ex)
                {
                    // IO errors from either copy are caught here; a failure on the TMP copy
                    // happens after the main copy has already been written.
                    GameLogWriter.Instance.WriteLog($"백업 중 오류 발생: {ex.Message}", Color.red);
                    Debug.LogError($"SAVEBACKUP 오류: {ex}");
                }
                break;
            
            case "PROPSPAWN":
                // Server only, because the prop is spawned over the network; unlike most cases,
                // the ID argument is checked before use.
                if (NetworkServer.active)
                {
                    if (parts.Length < 2)
                    {
                        GameLogWriter.Instance.WriteLog("프롭 ID가 필요합니다.", Color.red);
                        break;
                    }
                    
                    PropEntity propEntity = PropDatabase.FindPropById(parts[1]);
                    if (propEntity)
                    {
                        var propGo = Instantiate(propEntity.propPrefab, playerUnitAvatar.transform.position, Quaternion.identity, playerUnitAvatar.transform.parent);
                        // Every IRandomID component on the prop gets its own random ID before
                        // NetworkServer.Spawn.
                        var randomIds = propGo.GetComponents<IRandomID>();
                        foreach (var randomId in randomIds)
                        {
                            randomId.SetRandomID(Random.Range(int.MinValue, int.MaxValue));
                        }
                        NetworkServer.Spawn(propGo);
                        GameLogWriter.Instance.WriteLog($"프롭 '{parts[1]}' 생성됨", Color.white);
                    }
                    else
                    {
                        GameLogWriter.Instance.WriteLog($"프롭 ID '{parts[1]}'를 찾을 수 없습니다.", Color.red);
                    }
                }
                else
                {
                    GameLogWriter.Instance.WriteLog("서버에서만 사용 가능한 명령어입니다.", Color.red);
                }
                break;
            
            case "DIMENSIONPOCKET":
                if (!playerUnitAvatar) break;
                
                // Rebuilds the saved dimension pocket from indexed keys DimensionPocket0_ through
                // DimensionPocket(count - 1)_, where the count comes from DimensionPocketCount.
                int savedDimensionPocketCount = SaveManager.Current.GetInt("DimensionPocketCount", 0);
                List<ItemMetadata> savedDimensionPocket = new List<ItemMetadata>();
                
                for (int i = 0; i < savedDimensionPocketCount; i++)
                {
                    int instanceID = SaveManager.Current.GetInt($"DimensionPocket{i}_InstanceID", -1);
                    int entityID = SaveManager.Current.GetInt($"DimensionPocket{i}_EntityID", -1);
                    int quantity = SaveManager.Current.GetInt($"DimensionPocket{i}_Quantity", 1);
                    
                    // A missing instance ID defaults to -1 and a missing quantity to 1; the
                    // quantity is cast to sbyte like ADDITEM's.
                    if (entityID >= 0) // entityID가 -1이 아닌 경우만 추가
                    {
                        savedDimensionPocket.Add(new ItemMetadata(instanceID, entityID, (sbyte)quantity));
                    }
                }

                List<ItemMetadata> allCharmList = new List<ItemMetadata>();
                // Every unlocked charm ID on the player's spawner becomes an item with instance ID
                // -1 and quantity 1.
                foreach (var id in playerUnitAvatar.spawner.unlockedCharms)
                {
                    allCharmList.Add(new ItemMetadata(-1, id, 1));
                }
                // The panel receives the live inventory pocket, the saved copy and the charm list;
                // its callback stores the confirmed items through the given avatar's
                // localDataStorage.
                UIManager.Instance.GetElement<UI_DimensionPocketPanel>().Open(playerUnitAvatar, playerUnitAvatar.Inventory.dimensionPocket, savedDimensionPocket, allCharmList, (p, items) =>
                {
                    p.localDataStorage.SetDimensionPocket(items);
                });
                break;
            
            case "LORE_ALLVIEW":
                int loreViewCount = 0;
                var allLoresView = Resources.LoadAll<LoreEntity>("Lore");
                var allCategoriesView = Resources.LoadAll<LoreEntity>("Lore/Categories");
                // Both folders are loaded, and Distinct removes any entity returned by both loads,
                // so none is counted twice.
                var allLoreEntitiesView = allLoresView.Concat(allCategoriesView).Distinct();
                
                foreach (var entity in allLoreEntitiesView)
                {
                    if (entity == null || string.IsNullOrEmpty(entity.key)) continue;
                    if (!entity.IsViewed())
                    {
                        // Only entities not yet viewed are marked and counted; the save is flushed
                        // regardless of the count.
                        LoreDatabase.MarkAsViewed(entity.key);
                        loreViewCount++;
                    }
                }
                SaveManager.Save(true);
                GameLogWriter.Instance.WriteLog($"모든 로어엔티티를 조회됨 상태로 변경했습니다. ({loreViewCount}개 추가)", Color.green);
                break;
            
            case "LORE_ALLNEW":
                int loreResetCount = 0;
                var allLores = Resources.LoadAll<LoreEntity>("Lore");
                var allCategories = Resources.LoadAll<LoreEntity>("Lore/Categories");
                var allLoreEntities = allLores.Concat(allCategories).Distinct();
                
                foreach (var entity in allLoreEntities)
                {
                    if (entity == null || string.IsNullOrEmpty(entity.key)) continue;
                    if (entity.IsViewed())
                    {
                        // Resets an entity by writing its DialogProp_<key>_Viewed flag to false
                        // directly; only entities currently viewed are counted.
                        string viewedKey = $"DialogProp_{entity.key}_Viewed";
                        SaveManager.Current.SetBool(viewedKey, false);
                        loreResetCount++;
                    }
                }
                SaveManager.Save(true);
                GameLogWriter.Instance.WriteLog($"모든 로어엔티티를 미조회 상태로 변경했습니다. ({loreResetCount}개 초기화)", Color.yellow);
                break;
            
            case "MULTIINVENTORY":
                UIManager.Instance.GetElement<UI_OtherCharacterPanel>().Open(playerUnitAvatar);
                break;
            
            case "CHAPTER":
                // Chapters are listed in ascending id order, and items and chapterIds are filled
                // together so a list index picks the matching id.
                var orderedChapters = RaceDatabase.GetAll()
                    .OrderBy(r => r.id)
                    .ToList();

                List<string> items = new List<string>();
                List<int> chapterIds = new List<int>();
                foreach (var chapter in orderedChapters)
                {
                    items.Add(chapter.id + " : " + chapter.name);
                    chapterIds.Add(chapter.id);
                }

                // The callback runs when a row is chosen and restarts the game with that chapter's
                // id through the project's network manager.
                UIManager.Instance.GetElement<UI_MessageBox_List>().Open("Select Chapter", listIdx =>
                {
                    (NetworkManager.singleton as BratavexNetworkManager).RestartGame(false, chapterIds[listIdx]);
                }, items);
                break;

            case "TUTORIALSHOW":
                if (tutorialBrowserData == null || tutorialBrowserData.entries == null || tutorialBrowserData.entries.Length == 0)
                {
                    GameLogWriter.Instance.WriteLog("tutorialBrowserData가 없거나 비어 있습니다. DevCommandlinePanel의 Tutorial Browser Data 필드를 확인하세요.", Color.red);
                    break;
                }
                // Null and hidden entries are dropped before OpenTutorialList, whose callback
                // indexes into this filtered array.
                var visibleEntries = tutorialBrowserData.entries.Where(e => e != null && !e.hidden).ToArray();
                OpenTutorialList(visibleEntries);
                break;

            case "EARLYACCESSENDPANEL":
                UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenEarlyAccessPopup();
                break;
            
            case "GETTIEMFROMJOURNAL":
                // Toggles the static flag, so the mode outlives this panel instance; the log line
                // is green when the mode is on and yellow when it is off.
                isJournalAcquisitionMode = !isJournalAcquisitionMode;
                GameLogWriter.Instance.WriteLog($"저널 아이템/무기 즉시 획득 모드: {(isJournalAcquisitionMode ? "ON" : "OFF")}", isJournalAcquisitionMode ? Color.green : Color.yellow);
                break;
            
            case "UNLOCKALLWEAPON":
                int weaponUnlocked = 0;
                // Four fixed destiny switches; only switches that are currently off are set and
                // counted, and the save runs only when at least one changed.
                string[] weaponSwitches = { "CrossbowUnlocked", "KatanaUnlocked", "DaggerUnlocked", "GreatswordUnlocked" };
                foreach (var weaponSwitch in weaponSwitches)
                {
                    if (!SwitchManager.GetDestinySwitch(weaponSwitch, false))
                    {
                        // The third argument is false here, while SETDESTINYSWITCH passes true.
                        SwitchManager.SetDestinySwitch(weaponSwitch, true, false);
                        weaponUnlocked++;
                    }
                }
                if (weaponUnlocked > 0)
                {
                    SaveManager.Save(true);
                    GameLogWriter.Instance.WriteLog($"모든 무기를 언락했습니다. ({weaponUnlocked}개 언락)", Color.green);
                }
                else
                {
                    GameLogWriter.Instance.WriteLog("이미 모든 무기가 언락되어 있습니다.", Color.yellow);
                }
                break;
            
            case "UNLOCKALL":
                // Runs the individual unlock routines in sequence, each in its own try block, so a
                // failing section is logged and the rest still run. The total sums the per-section
                // counts, and one save happens at the end.
                GameLogWriter.Instance.WriteLog("=== UNLOCKALL 시작 ===", Color.cyan);
                int allUnlockTotal = 0;
                
                // 코스튬
                try
                {
                    int allCostumeCount = 0;
                    foreach (var costumeEntity in CostumeDatabase.GetAll())
                    {
                        if (costumeEntity == null || string.IsNullOrEmpty(costumeEntity.id)) continue;
                        
                        // Same reset-then-unlock steps as UNLOCKCOSTUMEALL, without that command's
                        // own save.
                        var unlockEntity = FindObjectsByType<CostumeUnlockEntity>(FindObjectsSortMode.None)
                            .FirstOrDefault(x => x.unlockCostume == costumeEntity);
                        
                        if (unlockEntity)
                        {
                            if (unlockEntity.isUnlocked)
                            {
                                SaveManager.Current.SetBool("Costume_Unlocked_" + costumeEntity.id, false);
                            }
                            unlockEntity.Unlock();
                            allCostumeCount++;
                        }
                    }
                    allUnlockTotal += allCostumeCount;
                    GameLogWriter.Instance.WriteLog($"코스튬 언락 완료: {allCostumeCount}개", Color.green);
                }
                catch (Exception ex)
                {
                    GameLogWriter.Instance.WriteLog("코스튬 언락 중 오류: " + ex.Message, Color.red);
                }
                
                // 코스튬 외형
                try
                {
                    int allSkinCount = 0;
                    foreach (var skinEntity in Resources.LoadAll<CostumeSkinEntity>("CostumeSkin"))
                    {
                        if (skinEntity == null || string.IsNullOrEmpty(skinEntity.skinID)) continue;
                        if (skinEntity.unlockType == CostumeSkinEntity.ECostumeUnlockType.Free) continue;
                        if (!SaveManager.Current.GetBool("SkinPurchased_" + skinEntity.skinID, false))
                        {
                            SaveManager.Current.SetBool("SkinPurchased_" + skinEntity.skinID, true);
                            allSkinCount++;
                        }
                    }
                    allUnlockTotal += allSkinCount;
                    GameLogWriter.Instance.WriteLog($"코스튬 외형 해금 완료: {allSkinCount}개", Color.green);
                }
                catch (Exception ex)
                {
                    GameLogWriter.Instance.WriteLog("코스튬 외형 해금 중 오류: " + ex.Message, Color.red);
                }
                
                // 무기
                try
                {
                    int allWeaponCount = 0;
                    foreach (var weaponSwitch in new[] { "CrossbowUnlocked", "KatanaUnlocked", "DaggerUnlocked", "GreatswordUnlocked" })
                    {
                        if (!SwitchManager.GetDestinySwitch(weaponSwitch, false))
                        {
                            SwitchManager.SetDestinySwitch(weaponSwitch, true, false);
                            allWeaponCount++;
                        }
                    }
                    allUnlockTotal += allWeaponCount;
                    GameLogWriter.Instance.WriteLog($"무기 언락 완료: {allWeaponCount}개", Color.green);
                }
                catch (Exception ex)
                {
                    GameLogWriter.Instance.WriteLog("무기 언락 중 오류: " + ex.Message, Color.red);
                }
                
                // 트리샵 아이템 (NewCharm_Boss 제외)
                try
                {
                    // The tree-shop and boss sections need the player, its PlayerSpawner and a
                    // TreeShopItemStorage; if any is missing the section is skipped without a log
                    // line and adds nothing to the total.
                    if (playerUnitAvatar)
                    {
                        PlayerSpawner allSpawner = playerUnitAvatar.GetComponent<PlayerSpawner>();
                        if (allSpawner)
                        {
                            var allTreeShopStorage = allSpawner.GetComponent<TreeShopItemStorage>();
                            if (allTreeShopStorage)
                            {
                                int[] allExcludedIds = { 2000, 2001, 2002, 2003, 2004, 2005, 2006, 2007, 2008 };
                                int[] allTreeShopIds = {
                                    0, 1, 2, 3, 4, 5, 6, 7, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18,
                                    300, 301, 302, 303, 304, 305, 306, 307, 308, 309, 310, 311, 312, 313,
                                    1000, 1001, 1002, 1003, 1004, 1005, 1006, 3000
                                };
                                int allTreeShopCount = 0;
                                foreach (var itemId in allTreeShopIds)
                                {
                                    bool isExcluded = false;
                                    foreach (var excludedId in allExcludedIds)
                                    {
                                        if (itemId == excludedId)
                                        {
                                            isExcluded = true;
                                            break;
                                        }
                                    }
                                    if (isExcluded) continue;
                                    
                                    var itemEntity = TreeShopItemDatabase.FindById(itemId);
                                    if (itemEntity == null) continue;
                                    if (!itemEntity.isEnabled) continue;
                                    if (SaveManager.Current.GetInt($"TreeShopItem_{itemEntity.id}_PurchasedCount", 0) >= itemEntity.maxQuantity) continue;
                                    if (!allTreeShopStorage.CanBuyItem(itemEntity)) continue;
                                    allTreeShopStorage.BuyItem(itemEntity.id);
                                    allTreeShopCount++;
                                }
                                allUnlockTotal += allTreeShopCount;
                                GameLogWriter.Instance.WriteLog($"트리샵 아이템 해금 완료: {allTreeShopCount}개", Color.green);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    GameLogWriter.Instance.WriteLog("트리샵 아이템 해금 중 오류: " + ex.Message, Color.red);
                }
                
                // 보스 아이템
                try
                {
                    if (playerUnitAvatar)
                    {
                        PlayerSpawner allBossSpawner = playerUnitAvatar.GetComponent<PlayerSpawner>();
                        if (allBossSpawner)
                        {
                            var allBossStorage = allBossSpawner.GetComponent<TreeShopItemStorage>();
                            if (allBossStorage)
                            {
                                int[] allBossIds = { 2000, 2001, 2002, 2003, 2004, 2005, 2006, 2007, 2008 };
                                int allBossCount = 0;
                                foreach (var itemId in allBossIds)
                                {
                                    var itemEntity = TreeShopItemDatabase.FindById(itemId);
                                    if (itemEntity == null) continue;
                                    if (!itemEntity.isEnabled) continue;
                                    if (SaveManager.Current.GetInt($"TreeShopItem_{itemEntity.id}_PurchasedCount", 0) >= itemEntity.maxQuantity) continue;
                                    if (!allBossStorage.CanBuyItem(itemEntity)) continue;
                                    allBossStorage.BuyItem(itemEntity.id);
                                    allBossCount++;
                                }
                                allUnlockTotal += allBossCount;
                                GameLogWriter.Instance.WriteLog($"보스 아이템 해금 완료: {allBossCount}개", Color.green);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    GameLogWriter.Instance.WriteLog("보스 아이템 해금 중 오류: " + ex.Message, Color.red);
                }
                
                // 아공간 상점 아이템
                try
                {
                    // Needs both the avatar and the local data storage; the storage is written
                    // into the save only when something was unlocked.
                    if (playerUnitAvatar && playerLocalDataStorage)
                    {
                        var allPocketItemList = ItemDatabase.GetAllPocketDimensionItems();
                        int allPocketCount = 0;
                        foreach (var item in allPocketItemList)
                        {
                            if (item == null) continue;
                            if (SaveManager.Current.GetInt($"PocketDimension_Item_{item.id}_Buy", 0) > 0) continue;
                            playerLocalDataStorage.PurchasePocketDimensionItem(item.id, acquireItem: false);
                            SaveManager.Current.SetInt($"PocketDimension_Item_{item.id}_Buy", 1);
                            allPocketCount++;
                        }
                        if (allPocketCount > 0)
                        {
                            playerLocalDataStorage.SavePocketDimensionItem(SaveManager.Current);
                        }
                        allUnlockTotal += allPocketCount;
                        GameLogWriter.Instance.WriteLog($"아공간 상점 아이템 해금 완료: {allPocketCount}개", Color.green);
                    }
                }
                catch (Exception ex)
                {
                    GameLogWriter.Instance.WriteLog("아공간 상점 아이템 해금 중 오류: " + ex.Message, Color.red);
                }
                
                // 하드모드 보상
                try
                {
                    if (playerUnitAvatar)
                    {
                        // Same comma-separated guid bookkeeping as HARDMODEREWARDUNLOCK; the
                        // string is written here, but saving is left to the final Save below.
                        string allRewardsStr = SaveManager.Current.GetString("HardModeReceivedReward", "");
                        List<string> allReceivedRewards;
                        if (string.IsNullOrEmpty(allRewardsStr))
                        {
                            allReceivedRewards = new List<string>();
                        }
                        else
                        {
                            allReceivedRewards = allRewardsStr.Split(',').ToList();
                        }
                        
                        int allHardCount = 0;
                        foreach (var reward in HardModeDatebase.FindAllReward())
                        {
                            if (!allReceivedRewards.Contains(reward.guid) && reward.rewardType == EHardModeRewardType.PassivePoint)
                            {
                                playerUnitAvatar.CmdReceiveHardModeReward(reward.guid);
                                allReceivedRewards.Add(reward.guid);
                                allHardCount++;
                            }
                        }
                        
                        if (allHardCount > 0)
                        {
                            StringBuilder sb = new StringBuilder();
                            bool isFirst = true;
                            foreach (string reward in allReceivedRewards)
                            {
                                if (!isFirst) sb.Append(",");
                                sb.Append(reward);
                                isFirst = false;
                            }
                            SaveManager.Current.SetString("HardModeReceivedReward", sb.ToString());
                        }
                        allUnlockTotal += allHardCount;
                        GameLogWriter.Instance.WriteLog($"하드모드 보상 해금 완료: {allHardCount}개", Color.green);
                    }
                }
                catch (Exception ex)
                {
                    GameLogWriter.Instance.WriteLog("하드모드 보상 해금 중 오류: " + ex.Message, Color.red);
                }
                
                // This single save covers every section above, including those that only wrote
                // save keys.
                SaveManager.Save(true);
                GameLogWriter.Instance.WriteLog($"=== UNLOCKALL 완료: 총 {allUnlockTotal}개 항목 해금됨 ===", Color.cyan);
                break;
            
            case "RESETALLACHIEVEMENT":
                // Resets only after the Yes confirmation; ResetAllStats(true) clears achievements
                // along with stats.
                UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenYesNo("모든 업적을 초기화하시겠습니까?", () =>
                {
                    StatsAndAchievements.Client.ResetAllStats(true);
                    GameLogWriter.Instance.WriteLog("모든 업적을 초기화했습니다.", Color.green);
                });
                break;
            
            case "BOSSALLGENERATE":
                DungeonManager.Instance.BossGenerateParameter = "ALL";
                break;
            
            case "TOGGLESEPHIRITESKIPGUIDE":
                UI_SephiriteRewardPanel.EnableSkipGuide = !UI_SephiriteRewardPanel.EnableSkipGuide;
                break;
            
            case "SWAPSUBBAGANDINVENTORY":
                // Needs X, Y and the sub-bag section; each is parsed as sbyte, so a value outside
                // -128..127 throws OverflowException.
                if (parts.Length < 4) break;
                ItemPosition itemPosition = new ItemPosition(sbyte.Parse(parts[1]), sbyte.Parse(parts[2]));
                sbyte sectionXSubBag = sbyte.Parse(parts[3]);
                playerUnitAvatar.Inventory.CmdSwapSubBagAndInventory(itemPosition, sectionXSubBag);
                break;
            
            case "TABLETMIX":
                UIManager.Instance.GetElement<UI_TabletMixPanel>().Open();
                break;
            
            case "SPAWNBOSSREWARD":
                // Loads the BossRewardSpawner prefab from Resources and stops if it is missing; as
                // in PROPSPAWN, every IRandomID component gets a random ID before the network
                // spawn.
                var bossRewardSpawner = Resources.Load<GameObject>("BossRewardSpawner");
                if (!bossRewardSpawner) break;
                var bossRewardSpawnerInstance = Instantiate(bossRewardSpawner, playerUnitAvatar.transform.position, Quaternion.identity);
                var bossRewardSpawnerComponents = bossRewardSpawnerInstance.GetComponents<IRandomID>();
                foreach (var component in bossRewardSpawnerComponents)
                {
                    component.SetRandomID(Random.Range(int.MinValue, int.MaxValue));
                }

                NetworkServer.Spawn(bossRewardSpawnerInstance.gameObject);
                break;
            
            case "ENEMYHPMULTIPLIER":
                // Needs the multiplier argument; the integer is stored unchanged in
                // dungeonEnvironment under TEST_EnemyHpMultiplier, replacing any earlier value.
                if (parts.Length < 2) break;
                int multiplier = int.Parse(parts[1]);
                DungeonManager.Instance.dungeonEnvironment["TEST_EnemyHpMultiplier"] = multiplier;
                break;
            
            case "TESTCONSTPRINT":
                // Logs the KeywordDatabase conversion of sample CONST tags: one with no option and
                // others with offset, scale and format options, so each option's effect can be
                // compared in the log.
                PrintConst("<tag=CONST:helloWorld>");
                PrintConst("<tag=CONST:helloWorld|offset=50>");
                PrintConst("<tag=CONST:helloWorld|scale=0.01>");
                PrintConst("<tag=CONST:helloWorld|scale=0.01|format=0.0>");
                PrintConst("<tag=CONST:helloWorld|scale=5.5512531|format=0.000>");
                break;
            
            case "CREDIT_NORMAL":
                CombatManager.Instance.OpenCredit();
                break;
            
            case "CREDIT_HARD":
                CombatManager.Instance.OpenCredit(false);
                break;
        }
    }
    
    /// <summary>
    /// Logs the input tag next to its KeywordDatabase.Convert output.
    /// </summary>
    private void PrintConst(string text)
    {
        string convert = KeywordDatabase.Convert(text);
        Debug.Log(text + ": " + convert);
    }

    // 저널에서 아이템 획득 (static 메서드)
    public static bool TryAcquireItemFromJournal(int itemId)
    {
        // Returns false without acting while the journal mode is off, and logs and returns false
        // when no player is connected; otherwise it adds one of the item with a fresh instance ID.
        if (!isJournalAcquisitionMode) return false;
        
        if (staticPlayerUnitAvatar == null)
        {
            GameLogWriter.Instance.WriteLog("플레이어가 존재하지 않습니다.", Color.red);
            return false;
        }
        
        try
        {
            staticPlayerUnitAvatar.Inventory.AddItem(new ItemMetadata(
                ItemDatabase.GenerateInstanceID(new System.Random()),
                itemId,
                1));
            // The name lookup only feeds the log; true is returned even when the ID has no
            // ItemEntity.
            ItemEntity itemEntity = ItemDatabase.FindItemById(itemId);
            if (itemEntity != null)
            {
                GameLogWriter.Instance.WriteLog($"아이템 획득: {itemEntity.name} (ID: {itemId})", Color.green);
            }
            return true;
        }
        catch (System.Exception ex)
        {
            // Any exception from adding the item is logged and reported as false.
            GameLogWriter.Instance.WriteLog($"아이템 획득 실패: {ex.Message}", Color.red);
            return false;
        }
    }
    
    // 저널에서 무기 획득/장착 (static 메서드)
    public static bool TryEquipWeaponFromJournal(int weaponId)
    {
        // Gated the same way as TryAcquireItemFromJournal; the weapon is equipped directly on the
        // connected player's WeaponControllerSimple.
        if (!isJournalAcquisitionMode) return false;
        
        if (staticPlayerUnitAvatar == null)
        {
            GameLogWriter.Instance.WriteLog("플레이어가 존재하지 않습니다.", Color.red);
            return false;
        }
        
        try
        {
            var weaponController = staticPlayerUnitAvatar.GetComponent<WeaponControllerSimple>();
            // Without a WeaponControllerSimple the method logs and returns false; with one it
            // returns true even when WeaponDatabase has no entry for the ID.
            if (weaponController != null)
            {
                weaponController.EquipWeapon(false, weaponId);
                WeaponEntity weaponEntity = WeaponDatabase.FindWeaponById(weaponId);
                if (weaponEntity != null)
                {
                    GameLogWriter.Instance.WriteLog($"무기 장착: {weaponEntity.name} (ID: {weaponId})", Color.green);
                }
                return true;
            }
            else
            {
                GameLogWriter.Instance.WriteLog("WeaponController를 찾을 수 없습니다.", Color.red);
                return false;
            }
        }
        catch (System.Exception ex)
        {
            GameLogWriter.Instance.WriteLog($"무기 장착 실패: {ex.Message}", Color.red);
            return false;
        }
    }

    /// <summary>
    /// Picks a point 2 units from the player in a random direction and retries once per frame until
    /// a circle of radius 0.5 there touches nothing on BlockCharacterLayerMask. It then spawns the
    /// unit, applies the stage scaling and spawns it on the network.
    /// </summary>
    private IEnumerator SummonUnit(AvatarSpawnEntity avatar)
    {
        RaycastHit2D hit;
        Vector3 position;
        do
        {
            // normalized puts the point on the edge of the circle; if insideUnitCircle returns the
            // zero vector, normalized stays zero and the player's own position is tested.
            position = playerUnitAvatar.transform.position + (Vector3)Random.insideUnitCircle.normalized * 2f;
            // A CircleCast with zero direction and zero distance acts as an overlap test at the
            // point.
            hit = Physics2D.CircleCast(position, 0.5f, Vector2.zero, 0, CombatManager.BlockCharacterLayerMask);
            // Yielding on every attempt spreads the retries over frames; the loop has no attempt
            // limit.
            yield return null;
        } while (hit);

        // hideCorpseAfterDead is set right after Spawn, before the unit is spawned on the network.
        var unit = avatar.Spawn(0, position, null);
        unit.hideCorpseAfterDead = true;

        // Stage scaling applies only when the camera has an observer whose current floor is in
        // generatedFloors. The stage's extra HP, attack and defence are added, and the unit is
        // healed to 100% so the added HP is filled.
        if (GameCamera.Instance && GameCamera.Instance.Observer)
        {
            string currentFloorGuid = GameCamera.Instance.Observer.currentFloorGuid;
            if (DungeonManager.Instance.generatedFloors.TryGetValue(currentFloorGuid, out var floorData))
            {
                StageEntity stage = DungeonManager.Instance.FindStage(floorData.stageName);
                unit.AddMaxHp(stage.additionalHP, true);
                unit.AddCustomStat(ECustomStat.AllDamageBonus, stage.additionalATK);
                unit.AddCustomStat(ECustomStat.DamageReduction, stage.additionalDEF);
                unit.HealPercent(100, true, false);
            }
        }
        if (avatar.superArmorPercent > 0)
        {
            // Super armor is a percentage of the scaled MaxHp: 500 max HP with superArmorPercent
            // 20 gives 100.
            unit.TurnOnSuperArmor(unit.MaxHp * avatar.superArmorPercent / 100f);
        }

        // The network spawn comes last, after all stats are set.
        NetworkServer.Spawn(unit.gameObject);
    }

    /// <summary>
    /// Uses the same free-point retry as SummonUnit, around the given position; the unit gets no
    /// stage scaling or super armor before its network spawn.
    /// </summary>
    private IEnumerator SummonUnitPos(AvatarSpawnEntity avatar, Vector3 pos)
    {
        RaycastHit2D hit;
        do
        {
            var position = pos + (Vector3)Random.insideUnitCircle.normalized * 2f;
            hit = Physics2D.CircleCast(position, 0.5f, Vector2.zero, 0, CombatManager.BlockCharacterLayerMask);
            yield return null;
        } while (hit);

        var unit = avatar.Spawn(0, pos, null);
        unit.hideCorpseAfterDead = true;

        NetworkServer.Spawn(unit.gameObject);
    }
    
    /// <summary>
    /// Uses the same free-point search as SummonUnit, then instantiates the social ID's avatar
    /// prefab and spawns it on the network. Only after that does it set the random ID, faction and
    /// AI social data.
    /// </summary>
    private IEnumerator SummonNPC(SocialIDEntity socialID)
    {
        RaycastHit2D hit;
        Vector3 position;
        do
        {
            position = playerUnitAvatar.transform.position + (Vector3)Random.insideUnitCircle.normalized * 2f;
            hit = Physics2D.CircleCast(position, 0.5f, Vector2.zero, 0, CombatManager.BlockCharacterLayerMask);
            yield return null;
        } while (hit);
        
        var spawnedNPC = Instantiate(socialID.avatarPrefab, position, Quaternion.identity);
        
        NetworkServer.Spawn(spawnedNPC);
        
        if (socialID)
        {
            var unitAvatar = spawnedNPC.GetComponent<UnitAvatar>();
            unitAvatar.SetRandomID(Random.Range(0, int.MaxValue));
            // The faction is passed by the name of startingFaction.
            unitAvatar.ChangeFaction(socialID.startingFaction.name);
            var ai = spawnedNPC.GetComponent<UnitAI_NewBasic>();
            // A missing npcRole is passed as an empty string; the other arguments copy the social
            // ID's personality, alignment, merchant type, starting money and starting items.
            ai.SetSocialID(socialID.name, socialID.aName.key, socialID.personality, socialID.alignment,
                socialID.npcRole ? socialID.npcRole.name : "", socialID.proceduralMerchantType,
                socialID.startingMoney, socialID.startingItems);
            // peacefulAIType is copied only when the entity's override flag is set.
            if(socialID.overridePeacrfulAIType)
                ai.peacefulAIType = socialID.peacefulAIType;
        }
    }

    // 포커스 설정을 위한 코루틴(입력 후 입력 커서가 무조건 맨 뒤로 가도록 하기 위함)
    private IEnumerator SimulateRightArrowPress()
    {
        // Waits one frame after the caller's ActivateInputField before moving the caret.
        yield return null;
        // MoveTextEnd(false) places the caret after the last character without selecting anything,
        // ready for the next argument.
        command.MoveTextEnd(false);
    }

    // 튜토리얼 리스트 오픈 (재귀적으로 리스트를 다시 여는 방식)
    private void OpenTutorialList(TutorialBrowserData.Entry[] entries)
    {
        // Shows the entries' display names in a list; choosing one opens the multi-image popup,
        // and closing that popup reopens the list through this same method.
        var multiImage = UIManager.Instance.GetElement<UI_MessageBox_MultiImageYes>();

        UIManager.Instance.GetElement<UI_MessageBox_List>().Open("튜토리얼 선택", entryIdx =>
        {
            // entryIdx indexes the same array whose display names filled the list, so both must
            // keep one order. The title falls back from popupTitle to the localized titleKey and
            // then to displayName.
            var entry = entries[entryIdx];

            // 팝업 타이틀: popupTitle 우선, 없으면 localized title, 그것도 없으면 displayName
            string title = !string.IsNullOrEmpty(entry.popupTitle)
                ? entry.popupTitle
                : (!string.IsNullOrEmpty(entry.titleKey)
                    ? Loc._(entry.titleKey)
                    : entry.displayName);

            // 목록 UI가 열어둔 툴팁(포션 꼭지 등)이 MultiImage 위에 떠 있지 않도록 닫음
            UIManager.Instance.GetElement<UI_CharmTooltip>().Close();
            UIManager.Instance.GetElement<UI_StoneTabletTooltip>().Close();
            UIManager.Instance.GetElement<UI_ItemTooltip>().Close();

            // 팝업이 닫히면 목록을 다시 연다
            multiImage.onCloseMessageBox = _ => OpenTutorialList(entries);
            // The close handler set just above is assigned rather than added, so each choice
            // replaces it and reopening the list never stacks callbacks.
            multiImage.Open(title, entry.images, entry.texts, null);
        }, entries.Select(e => e.displayName).ToList());
    }
}
