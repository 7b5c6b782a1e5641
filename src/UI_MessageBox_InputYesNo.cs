/*
 * A text-input dialog with yes/no and an optional random-fill button. Open fills in the message,
 * placeholder, starting text and length limit. ClickYes trims the entered text and refuses to
 * close on empty input unless allowEmpty is set. SetRandomGenerator shows the random button and
 * can make it the default selection. OnClosed clears the callbacks, the generator and that
 * selection so the next use starts plain.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UI_MessageBox_InputYesNo : UI_MessageBox
{
    public TextMeshProUGUI text;
    public TextMeshProUGUI placeHolder;
    public Button yesButton;
    public Button noButton;
    public Button randomButton;                     // 랜덤 버튼 추가
    public TMP_InputField input;

    event System.Action<string> YesAction;
    event System.Action<string> NoAction;

    bool allowEmpty;

    protected override void Awake()
    {
        base.Awake();
        yesButton.onClick.AddListener(ClickYes);
        noButton.onClick.AddListener(ClickNo);
        randomButton.onClick.AddListener(ClickRandom);  // 랜덤 버튼 이벤트 리스너 추가

        // planet name 입력창에서 Windows, Mac, Linux도 스팀 오버레이 키보드 쓰도록 설정
        SteamDeckKeyboard.Bind(input, SteamDeckKeyboard.Mode.SingleLine);
    }

    public override void OnClosed()
    {
        base.OnClosed();
        YesAction = null;
        NoAction = null;

        // 상태 초기화
        defaultSelectable = originalDefaultSelectable;
        randomGenerator = null;
        randomButton.gameObject.SetActive(false);
    }

    public void Open(string message, System.Action<string> yes, System.Action<string> no, string defaultInput, string placeHolderText = "", bool allowEmpty = false, int limitLength = 0)
    {
        Open();
        this.allowEmpty = allowEmpty;
        text.text = message;
        if (placeHolder)
        {
            placeHolder.text = placeHolderText;
        }
        input.text = defaultInput;
        // A limit of 0, the default, leaves the input length unlimited in TMP_InputField.
        input.characterLimit = limitLength;
        YesAction = yes;
        NoAction = no;
    }

    private void ClickYes()
    {
        // Reads the displayed text component rather than input.text, trims surrounding whitespace,
        // then strips any leading or trailing zero-width spaces (U+200B). The cleaned value is
        // written back to the field.
        input.text = input.textComponent.text.Trim().Trim('\u200B');

        if(!allowEmpty && string.IsNullOrWhiteSpace(input.text))
        {
            // The box stays open and no callback runs, so the user can keep typing.
            return;
        }

        YesAction?.Invoke(input.text);
        Close();
    }

    private void ClickNo()
    {
        // The current text is passed untrimmed.
        NoAction?.Invoke(input.text);
        Close();
    }

    private void ClickRandom()
    {
        if (randomGenerator != null)
        {
            input.text = randomGenerator?.Invoke();
        }
    }

    public delegate string RandomGenerator();
    public RandomGenerator randomGenerator = null;  // 랜덤 생성 함수

    /// <summary>
    /// 랜덤 버튼을 활성화해주는 함수
    /// </summary>
    public void SetRandomGenerator(RandomGenerator generator, bool isDefaultSelectable = false)
    {
        if (generator != null)
        {
            randomGenerator = generator;
            randomButton.gameObject.SetActive(true);
            if (isDefaultSelectable)
            {
                // Only the stored default changes here; nothing is selected by this call itself.
                defaultSelectable = randomButton.gameObject;
            }
        }
        else
        {
            randomGenerator = null;
            randomButton.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Restored into defaultSelectable on close, undoing any override made by SetRandomGenerator.
    /// </summary>
    public GameObject originalDefaultSelectable;        // 초기 디폴트 셀렉터블
}
