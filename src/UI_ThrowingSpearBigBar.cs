/*
 * Displays currentStack, set from outside, colored by whether it reaches the required stack read
 * from the keyword database.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UI_ThrowingSpearBigBar : MonoBehaviour
{
    public int currentStack;
    /// <summary>
    /// Both start at 0, so the text is not refreshed until the stack first changes from 0.
    /// </summary>
    int prevStack;

    public TextMeshProUGUI stackText;

    private void Update()
    {
        if (currentStack != prevStack)
        {
            prevStack = currentStack;

            if (currentStack >= KeywordDatabase.GetConstValue("staffThrowingSpearBigRequiredStack"))
            {
                stackText.color = availableColor;
            }
            else
            {
                stackText.color = unavailableColor;
            }

            stackText.text = currentStack.ToString();
        }
    }

    public Color availableColor = Color.green;
    public Color unavailableColor = Color.white;
}
