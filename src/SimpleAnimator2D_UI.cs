/*
 * Cycles UI Image sprites on a timer, one frame per tick. At the end it loops back to a chosen
 * frame, holds the last frame, or holds it and deactivates the object. Start can pick a random
 * first frame, and ResetAnimation rewinds to frame zero.
 */
using UnityEngine;
using UnityEngine.UI;

public class SimpleAnimator2D_UI : MonoBehaviour
{
    public Image[] images = new Image[0];
    public Sprite[] sprites = new Sprite[0];
    public enum EAnimationType
    {
        Loop,
        Once,
        OnceAndDisable
    }
    public EAnimationType animationType = EAnimationType.Loop;

    public Timer animationTimer = new Timer(0.05f);
    private int currentIdx = 0;

    public bool randomStartIdx;

    /// <summary>
    /// The frame that Loop returns to after the last one. With 6 sprites and loopBackIndex 2, the
    /// frames run 0 to 5 and then repeat 2 to 5.
    /// </summary>
    public int loopBackIndex;

    // Start is called before the first frame update
    void Start()
    {
        if (randomStartIdx)
        {
            currentIdx = UnityEngine.Random.Range(0, sprites.Length);
        }
    }

    // Update is called once per frame
    void Update()
    {
        if (animationTimer.Update(Time.deltaTime))
        {
            currentIdx = currentIdx + 1;
            if(currentIdx >= sprites.Length)
            {
                if(animationType == EAnimationType.Once)
                {
                    currentIdx = sprites.Length - 1;
                }
                else if (animationType == EAnimationType.OnceAndDisable)
                {
                    currentIdx = sprites.Length - 1;
                    gameObject.SetActive(false);
                }
                else if (animationType == EAnimationType.Loop)
                {
                    currentIdx = loopBackIndex;
                    // The clamp keeps a bad loopBackIndex in range: with 6 sprites a value of 10
                    // becomes 5, which holds the last frame, and -1 becomes 0.
                    currentIdx = Mathf.Clamp(currentIdx, 0, sprites.Length - 1);
                }
            }

            foreach (var l in images)
            {
                l.sprite = sprites[currentIdx];
            }
        }
    }

    /// <summary>
    /// Rewinds to frame zero whatever loopBackIndex is set to, and does not re-enable an object
    /// that OnceAndDisable turned off.
    /// </summary>
    public void ResetAnimation()
    {
        currentIdx = 0;
        foreach (var l in images)
        {
            l.sprite = sprites[currentIdx];
        }
    }
}
