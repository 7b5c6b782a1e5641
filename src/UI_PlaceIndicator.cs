/*
 * Shows a place name that fades in while sliding into place, then fades in a description, then
 * fades both out and closes itself. Update steps a small phase machine (Enter, Loop, Exit) each
 * frame and writes alpha and x position back to the texts. Open(name, description) stores the
 * localized strings, OnOpened resets the animation and fills the texts, and while enabled a
 * language change re-reads the strings.
 */
using UnityEngine;
using TMPro;

public class UI_PlaceIndicator : UIBase
{
    public TextMeshProUGUI placeText;
    public TextMeshProUGUI placeDescriptionText;

    [Header("Disable")]
    public Timer disableTimer = new Timer(3f);

    LocalizedString placeName;
    LocalizedString placeDescription;

    private void OnEnable()
    {
        LocalizationManager.Instance.OnLanguageChanged += OnLanguageChanged;
    }
    private void OnDisable()
    {
        LocalizationManager.Instance.OnLanguageChanged -= OnLanguageChanged;
    }
    private void Update()
    {
        float alpha = placeText.color.a;
        float alpha2 = placeDescriptionText.color.a;

        switch (phase)
        {
            // Alpha rises by one unit per second, so the name is fully shown after about a second,
            // while x moves from -8 toward 0 at 8 units per second and is clamped at 0.
            case EMovingPhase.Enter:
                alpha += Time.deltaTime;
                if (alpha > 1)
                {
                    phase = EMovingPhase.Loop;
                    alpha = 1;
                }
                positionX += moveSpeed * Time.deltaTime;
                if (positionX > 0)
                {
                    positionX = 0;
                }
                break;
            case EMovingPhase.Loop:
                // The description alpha follows twice the timer's Ratio, clamped to 0..1, so it is
                // full once Ratio passes 0.5; when the timer reports done, Exit begins.
                if (disableTimer.Update(Time.deltaTime))
                {
                    alpha2 = 1f;
                    phase = EMovingPhase.Exit;
                }
                else
                {
                    alpha2 = Mathf.Clamp01(disableTimer.Ratio * 2f);
                }
                break;
            // Both texts fade together over about a second, x keeps moving right with no clamp,
            // and Close runs once alpha reaches 0.
            case EMovingPhase.Exit:
                alpha -= Time.deltaTime;
                if (alpha <= 0)
                {
                    alpha = 0;
                    Close();
                }
                alpha2 = alpha;
                positionX += moveSpeed * Time.deltaTime;
                break;
        }

        // Colors are rebuilt as white with the computed alpha, overriding any tint set elsewhere.
        placeText.color = new Color(1f, 1f, 1f, alpha);
        placeText.transform.localPosition = new Vector3(positionX, 0f);
        placeDescriptionText.color = new Color(1f, 1f, 1f, alpha2);
    }

    public override void OnOpened()
    {
        base.OnOpened();
        phase = EMovingPhase.Enter;
        placeText.color = new Color(1f, 1f, 1f, 0f);
        placeDescriptionText.color = new Color(1f, 1f, 1f, 0f);

        // Starting at -moveSpeed makes the Enter slide last one second at moveSpeed units per
        // second.
        positionX = -moveSpeed;
        placeText.transform.localPosition = new Vector3(-moveSpeed, 0);
        placeText.text = placeName != null ? placeName.ToString() : "";
        placeDescriptionText.text = placeDescription != null ? placeDescription.ToString() : "";
    }
    public override void OnClosed()
    {
        base.OnClosed();
        placeName = null;
        placeDescription = null;
    }
    /// <summary>
    /// The strings are stored before Open so they are in place for OnOpened, which reads them.
    /// </summary>
    public void Open(LocalizedString name, LocalizedString description)
    {
        placeName = name;
        placeDescription = description;
        Open();
    }
    /// <summary>
    /// Calls ToString again so the texts pick up the new language; a cleared string shows as empty.
    /// </summary>
    void OnLanguageChanged(string cultureAndLanguage)
    {
        placeText.text = placeName != null ? placeName.ToString() : "";
        placeDescriptionText.text = placeDescription != null ? placeDescription.ToString() : "";
    }

    enum EMovingPhase
    {
        None, Enter, Loop, Exit
    }
    float moveSpeed = 8f;

    EMovingPhase phase;
    float positionX;
}
