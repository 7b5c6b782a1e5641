using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Full-screen fades and the loading screen. FadeOut darkens the screen, runs the callback once it
/// is covered, holds, then (unless told not to) fades back in. The loading screen follows the
/// observed player's loading screen type; GameCamera drives its alpha. Also holds the build flags
/// and the cache of Steam avatars.
/// </summary>
public class ScreenFader : MonoBehaviour
{
    public static ScreenFader Instance { get; private set; }

    public enum ScreenType
    {
        None = 0,
        NextFloor = 1,
    }

    public enum EFadingState
    {
        None = 0,
        Idle = None,
        FadeOut = 1,
        FadeEnd = 2,
        FadeIn = 3,
    }

    /// <summary>
    /// Names of fader states used by older code: Clear is the state with no fade running.
    /// </summary>
    public static class EFadeState
    {
        public const EFadingState Clear = EFadingState.None;
    }

    [Header("Build")]
    public bool DemoBuild;
    public bool IsTestMode;
    public bool ShowItemDebugInfo;

    [Header("Fade")]
    public Image fadeImage;
    public Color defaultFadeColor = Color.black;
    [Tooltip("ScreenType 별로 페이드 중에 켜지는 오브젝트 (인덱스 = ScreenType)")]
    public GameObject[] screenTypeObjects = new GameObject[0];

    [Header("Loading Screen")]
    public CanvasGroup loadingScreenImage;
    [Tooltip("로딩 화면 종류별 오브젝트 (인덱스 = 로딩 화면 타입)")]
    public GameObject[] loadingScreens = new GameObject[0];

    /// <summary>
    /// Loading screen type being shown; -1 is none.
    /// </summary>
    public int currentLoadingScreenType = -1;

    /// <summary>
    /// Steam avatars by Steam id, filled as the lobby loads them.
    /// </summary>
    public Dictionary<ulong, Texture2D> avatars = new Dictionary<ulong, Texture2D>();

    /// <summary>
    /// True when a fade starts, false when it has finished.
    /// </summary>
    public event Action<bool> OnChangeFadeState;

    public EFadingState FadingState { get; private set; } = EFadingState.None;
    public bool IsFading => FadingState != EFadingState.None;
    public ScreenType CurrentScreenType { get; private set; } = ScreenType.None;
    public float FadeAlpha { get; private set; }

    private Color fadeColor;
    private bool fadeColorIncludesAlpha = true;
    private Coroutine fadeCoroutine;

    private void Awake()
    {
        Instance = this;
        fadeColor = defaultFadeColor;
        ApplyFadeAlpha(0f);
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    /// <summary>
    /// Fades the screen out, runs onFadeOut when covered, waits waitTime and fades back in when
    /// fadeIn is set. The speed is in alpha per second (1 = one second); waitTimebeforeFadeOut
    /// delays the start. A fade already running is replaced.
    /// </summary>
    public void FadeOut(ScreenType type, Action onFadeOut, bool fadeIn = true, float waitTime = 0.5f, float fadeSpeed = 1f, float waitTimebeforeFadeOut = 0f)
    {
        if (fadeCoroutine != null)
        {
            StopCoroutine(fadeCoroutine);
            fadeCoroutine = null;
        }

        fadeCoroutine = StartCoroutine(FadeCoroutine(type, onFadeOut, fadeIn, waitTime, fadeSpeed, waitTimebeforeFadeOut));
    }

    private IEnumerator FadeCoroutine(ScreenType type, Action onFadeOut, bool fadeIn, float waitTime, float fadeSpeed, float waitTimebeforeFadeOut)
    {
        bool wasFading = IsFading;
        SetState(EFadingState.FadeOut);
        if (!wasFading)
        {
            OnChangeFadeState?.Invoke(true);
        }

        SetScreenType(type);

        // Unscaled, so fades run while the game is paused or slowed.
        if (waitTimebeforeFadeOut > 0f)
        {
            yield return new WaitForSecondsRealtime(waitTimebeforeFadeOut);
        }

        float speed = fadeSpeed > 0f ? fadeSpeed : 1f;
        while (FadeAlpha < 1f)
        {
            ApplyFadeAlpha(Mathf.Min(1f, FadeAlpha + Time.unscaledDeltaTime * speed));
            yield return null;
        }

        SetState(EFadingState.FadeEnd);

        try
        {
            onFadeOut?.Invoke();
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }

        if (waitTime > 0f)
        {
            yield return new WaitForSecondsRealtime(waitTime);
        }

        if (!fadeIn)
        {
            // Stays covered until the next fade or ClearLoadingScreen.
            fadeCoroutine = null;
            yield break;
        }

        SetState(EFadingState.FadeIn);
        while (FadeAlpha > 0f)
        {
            ApplyFadeAlpha(Mathf.Max(0f, FadeAlpha - Time.unscaledDeltaTime * speed));
            yield return null;
        }

        FinishFade();
        fadeCoroutine = null;
    }

    private void FinishFade()
    {
        ApplyFadeAlpha(0f);
        SetScreenType(ScreenType.None);
        fadeColor = defaultFadeColor;
        fadeColorIncludesAlpha = true;

        bool wasFading = IsFading;
        SetState(EFadingState.None);
        if (wasFading)
        {
            OnChangeFadeState?.Invoke(false);
        }
    }

    private void SetState(EFadingState state)
    {
        FadingState = state;
    }

    private void SetScreenType(ScreenType type)
    {
        CurrentScreenType = type;
        for (int i = 0; i < screenTypeObjects.Length; i++)
        {
            if (screenTypeObjects[i]) screenTypeObjects[i].SetActive(i == (int)type && type != ScreenType.None);
        }
    }

    /// <summary>
    /// Colour of the current (or next) fade; it goes back to the default when the fade is over.
    /// includeAlpha makes the colour's alpha the strongest the fade gets.
    /// </summary>
    public void SetFadeColor(Color color, bool includeAlpha = true)
    {
        fadeColor = color;
        fadeColorIncludesAlpha = includeAlpha;
        ApplyFadeAlpha(FadeAlpha);
    }

    private void ApplyFadeAlpha(float alpha)
    {
        FadeAlpha = alpha;
        if (!fadeImage) return;

        Color color = fadeColor;
        color.a = (fadeColorIncludesAlpha ? fadeColor.a : 1f) * alpha;
        fadeImage.color = color;
        fadeImage.enabled = alpha > 0f;
    }

    /// <summary>
    /// Shows the loading screen of the given type (-1 hides them). GameCamera fades its alpha.
    /// </summary>
    public void SetLoadingScreen(int type)
    {
        currentLoadingScreenType = type;
        for (int i = 0; i < loadingScreens.Length; i++)
        {
            if (loadingScreens[i]) loadingScreens[i].SetActive(i == type);
        }
    }

    /// <summary>
    /// Drops any loading screen and any fade, leaving the screen clear (a scene change sets the
    /// loading alpha itself afterwards).
    /// </summary>
    public void ClearLoadingScreen()
    {
        if (fadeCoroutine != null)
        {
            StopCoroutine(fadeCoroutine);
            fadeCoroutine = null;
        }
        FinishFade();
        SetLoadingScreen(-1);
    }
}
