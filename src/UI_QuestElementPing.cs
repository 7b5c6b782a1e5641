/*
 * A ping that resets to defaultX and defaultColor on enable, then each frame fades by
 * decreaseAlphaSpeed per second while sliding right at moveSpeed, and disables itself once
 * transparent. ExecuteAlways makes it run in the editor too. With the defaults, alpha 0.33 at
 * speed 1 disappears after 0.33 s, having moved about 10.6 units.
 */
using UnityEngine;
using UnityEngine.UI;

[ExecuteAlways]
public class UI_QuestElementPing : MonoBehaviour
{
    public Image image;
    public float defaultX = 33f;
    public float moveSpeed = 32f;
    public Color defaultColor = new Color(1f, 1f, 1f, 0.33f);
    public float decreaseAlphaSpeed = 1f;

    void Update()
    {
        Color color = image.color;
        color.a -= Time.deltaTime * decreaseAlphaSpeed;
        image.color = color;
        if(color.a <= 0f)
        {
            this.gameObject.SetActive(false);
        }
        Vector2 pos = image.rectTransform.anchoredPosition;
        pos.x += Time.deltaTime * moveSpeed;
        image.rectTransform.anchoredPosition = pos;
    }

    private void OnEnable()
    {
        image.rectTransform.anchoredPosition = new Vector2(defaultX, 0f);
        image.color = defaultColor;
    }
}
