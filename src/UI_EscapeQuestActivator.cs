/*
 * Plays a one-shot full-screen effect that fades an image in, flashes the screen red, plays a
 * sound, sets a destiny switch on the server, then fades out and destroys itself. Start drives the
 * timeline as a coroutine by changing alphaPhase, while Update turns that phase into image alpha.
 * Phase 0 holds alpha at 0, phase 1 fades in and phase 2 fades out.
 */
using System.Collections;
using FMODUnity;
using Mirror;
using UnityEngine;
using UnityEngine.UI;

public class UI_EscapeQuestActivator : MonoBehaviour
{
    public Image image;
    
    public string foundAllCrackSwitchName = "Chapter5_FoundAllCrack";
    /// <summary>
    /// Alpha gained per second in phase 1. At 0.5, the full fade-in takes 2 s.
    /// </summary>
    public float phase1Speed = 0.5f;
    public float phase2Speed = 1f;
    
    private int alphaPhase;
    private bool expanded;
    
    public EventReference flashEventSound;

    private IEnumerator Start()
    {
        yield return new WaitForSeconds(2f);

        Debug.Log("UI_EscapeQuestActivator Start");
        alphaPhase = 1;
        
        // Waits exactly as long as the fade-in needs, 1 / phase1Speed seconds, then holds fully
        // visible for a further 1.25 s.
        yield return new WaitForSeconds(1f / phase1Speed);
        yield return new WaitForSeconds(1.25f);

        if (UIManager.Instance)
        {
            UIManager.Instance.GetElement<UI_FlashScreen>().Flash(new Color(1f, 0f, 0f, 0.2f), 1f, EFlashScreenTImeType.SCALED);
        }

        if (!flashEventSound.IsNull && GameCamera.Instance && GameCamera.Instance.Observer)
        {
            RuntimeManager.PlayOneShot(flashEventSound, GameCamera.Instance.Observer.transform.position);
        }
        
        
        // Only the server writes the switch, so clients playing this effect do not set it
        // themselves.
        if (NetworkServer.active)
        {
            SwitchManager.SetDestinySwitch(foundAllCrackSwitchName, true);
        }
        
        alphaPhase = 2;

        Debug.Log("UI_EscapeQuestActivator End");
    }
    
    private void Update()
    {
        float alpha = image.color.a;
        if (alphaPhase == 0)
        {
            alpha = 0f;
        }
        else if (alphaPhase == 1)
        {
            alpha += Time.deltaTime * phase1Speed;
            if (alpha >= 1f)
            {
                alpha = 1f;
            }
        }
        else if (alphaPhase == 2)
        {
            alpha -= Time.deltaTime * phase2Speed;
            if (alpha <= 0f)
            {
                alpha = 0f;
                // The object destroys itself once it has fully faded out, so the effect runs only
                // once per instance.
                Destroy(gameObject);
            }
        }
        
        // Forces the colour to white each frame, so only the alpha from the image's own colour
        // carries over.
        image.color = new Color(1f, 1f, 1f, alpha);
    }

    private void LateUpdate()
    {
        if (!expanded)
        {
            expanded = true;
            // Runs once, on the first LateUpdate, and stretches the image 3 units past its parent
            // rect on every side.
            image.rectTransform.offsetMin = new Vector2(-3f, -3f);
            image.rectTransform.offsetMax = new Vector2(3f, 3f);
        }
    }
}
