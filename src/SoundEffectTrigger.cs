/*
 * Plays an FMOD event once, on the first frame the camera observer's position lies inside this
 * object's 2D collider; after that it never plays again for this instance.
 */
using UnityEngine;

public class SoundEffectTrigger : MonoBehaviour
{
    private Collider2D currentCollider2D;
    public FMODUnity.StudioEventEmitter soundEvent;
    private bool isPlayed = false;

    private void Awake()
    {
        currentCollider2D = GetComponent<Collider2D>();
    }

    private void Update()
    {
        // Without a camera or an observer there is no point to test, so the check waits until both
        // exist.
        if (GameCamera.Instance == null || GameCamera.Instance.Observer == null)
            return;

        if (isPlayed || soundEvent == null)
            return;

        if (currentCollider2D.OverlapPoint(GameCamera.Instance.Observer.transform.position))
        {
            soundEvent.Play();
            isPlayed = true;
        }
    }
}
