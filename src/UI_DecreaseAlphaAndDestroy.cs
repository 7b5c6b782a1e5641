/*
 * Fades an image out at decreaseSpeed alpha per second, forcing its colour to white, and destroys
 * the object once alpha reaches zero.
 */
using UnityEngine;
using UnityEngine.UI;

public class UI_DecreaseAlphaAndDestroy : MonoBehaviour
{
    public float decreaseSpeed = 1f;
    public Image image;

    // Update is called once per frame
    void Update()
    {
        float alpha = image.color.a;
        alpha -= Time.deltaTime * decreaseSpeed;
        image.color = new Color(1f, 1f, 1f, alpha);

        if(alpha <= 0f){
            Destroy(gameObject);
        }

    }
}
