using TMPro;
using UnityEngine;

/// <summary>
/// Centre-screen system message: shows a line for a while, then fades out. A new message replaces
/// the shown one and restarts the time. Unless told otherwise it also goes into the game log.
/// </summary>
public class UI_SystemMessage : UIBase
{
    public TextMeshProUGUI messageText;
    public CanvasGroup canvasGroup;
    public float fadeInSpeed = 8f;
    public float fadeOutSpeed = 3f;

    private Timer showTimer = new Timer(2.5f);
    private bool fadingOut;

    public string Message { get; private set; } = "";

    public void Open(string message, float time = 2.5f, bool writeLog = true)
    {
        Message = message ?? "";
        if (messageText)
        {
            messageText.text = Message;
        }

        showTimer.time = time;
        showTimer.SetTimer(0f);
        fadingOut = false;

        if (!IsOpened)
        {
            Open();
            if (canvasGroup)
            {
                canvasGroup.alpha = 0f;
            }
        }

        if (writeLog && GameLogWriter.Instance)
        {
            GameLogWriter.Instance.WriteLog(Message, Color.white);
        }
    }

    private void Update()
    {
        if (!fadingOut)
        {
            if (canvasGroup && canvasGroup.alpha < 1f)
            {
                canvasGroup.alpha = Mathf.Min(1f, canvasGroup.alpha + Time.unscaledDeltaTime * fadeInSpeed);
            }

            // Unscaled, so a message shown during a pause still goes away.
            if (showTimer.Update(Time.unscaledDeltaTime))
            {
                fadingOut = true;
            }
            return;
        }

        if (canvasGroup)
        {
            canvasGroup.alpha -= Time.unscaledDeltaTime * fadeOutSpeed;
            if (canvasGroup.alpha > 0f)
            {
                return;
            }
            canvasGroup.alpha = 0f;
        }

        fadingOut = false;
        Close();
    }
}
