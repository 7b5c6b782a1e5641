/*
 * Spawns fading black copies of the bubble frame behind a speech bubble, on top of the base
 * bubble's LateUpdate. Each copy drifts in a random direction and slows as it fades. Copies are
 * destroyed once they become invisible. The list and the dictionary track the same copies and must
 * be added to and removed from together.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class UI_SpeechBubble_Qliphoth_NonPool : UI_SpeechBubble_NonPool {
    [Header("Qliphoth")]
    public Image frameImage;
    public bool isShadowEnabled = true;
    public Timer createShadowInterval = new Timer(0.25f);
    public float shadowMovementSpeed = 100f;
    public RectTransform shadowRoot;
    protected override float LimitBubbleHeight => 19f;

    /// <summary>
    /// Live shadow copies, kept in spawn order; the loop below walks them by index.
    /// </summary>
    private List<Image> createdShadowImages = new List<Image>();
    /// <summary>
    /// Unit drift direction for each live shadow, keyed by the same Image objects as
    /// createdShadowImages.
    /// </summary>
    private Dictionary<Image, Vector2> createdShadowMovements = new Dictionary<Image, Vector2>();

    protected override void LateUpdate() {
        base.LateUpdate();

        if (!isShadowEnabled) {
            return;
        }

        // A new shadow is spawned on each frame where the interval timer's Update returns true. It
        // starts fully opaque black and gets a random unit-length direction.
        if (createShadowInterval.Update(Time.deltaTime)) {
            Image shadowImage = Instantiate(frameImage, shadowRoot);
            shadowImage.color = Color.black;
            createdShadowImages.Add(shadowImage);
            createdShadowMovements.Add(shadowImage, Random.insideUnitCircle.normalized);
        }

        for (int i = 0; i < createdShadowImages.Count; i++) {
            Image shadow = createdShadowImages[i];

            Color color = shadow.color;
            // Mathf.Lerp clamps t, so alpha shrinks by a factor of (1 - 2*dt) each frame. At 60
            // fps that is about 0.967 per frame, and any frame longer than 0.5 s drops alpha to 0
            // at once.
            color.a = Mathf.Lerp(color.a, 0, Time.deltaTime * 2f);
            shadow.color = color;
            float alpha = shadow.color.a;

            // Speed is scaled by the current alpha, so a shadow at alpha 0.5 moves at half of
            // shadowMovementSpeed and comes to rest as it vanishes.
            shadow.rectTransform.anchoredPosition += createdShadowMovements[shadow] * Time.deltaTime * shadowMovementSpeed * alpha;

            // Removal waits for alpha to round to zero at 8-bit colour precision, because the
            // exponential decay never brings the float value itself to zero.
            if (((Color32)color).a == 0) {
                createdShadowImages.Remove(shadow);
                createdShadowMovements.Remove(shadow);
                Destroy(shadow.gameObject);
                // Removing shrinks the list, so the index steps back to visit the element that
                // shifted into slot i.
                i--;
            }
        }
    }
}
