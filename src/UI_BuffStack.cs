using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Stack counter shown over a debuffed target for the attacker who applied it. It follows the
/// debuff's stack count and goes away with the debuff.
/// </summary>
public class UI_BuffStack : MonoBehaviour
{
    public TextMeshProUGUI stackText;
    [Tooltip("스택마다 하나씩 켜지는 이미지 (선택)")]
    public Image[] stackImages = new Image[0];

    private CharacterDebuff debuff;
    private int shownStack = -1;

    public void Initialize(CharacterDebuff debuff)
    {
        this.debuff = debuff;
        shownStack = -1;
        Refresh();
    }

    void LateUpdate()
    {
        if (!debuff)
        {
            Destroy(gameObject);
            return;
        }

        Refresh();
    }

    void Refresh()
    {
        if (!debuff) return;

        int stack = debuff.CurrentStack;
        if (stack == shownStack) return;
        shownStack = stack;

        if (stackText)
        {
            stackText.text = stack > 0 ? stack.ToString() : "";
        }

        for (int i = 0; i < stackImages.Length; i++)
        {
            if (stackImages[i]) stackImages[i].enabled = i < stack;
        }
    }
}
