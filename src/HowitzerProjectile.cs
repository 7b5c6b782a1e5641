/*
 * Moves a howitzer shell in a straight line from its spawn point to a target over a fixed time
 * while the body child follows a vertical gravity arc. Trail effects spawn at random offsets along
 * the way. When the move timer ends, the owning howitzer explodes at that spot and, for shells
 * that carry them, fires a ring of mini bullets around the target; the shell is then removed from
 * the howitzer and destroyed.
 */
using UnityEngine;

public class HowitzerProjectile : MonoBehaviour
{
    Vector3 startPosition = Vector3.zero;
    Vector3 targetPosition = Vector3.zero;
    public Transform body;

    [HideInInspector]
    public Unit_Howitzer howitzer;

    public Timer moveEndTimer;

    #region MiniBullet

    [Header("Mini Bullet")]
    public int miniBulletCount = 3;
    public float miniBulletRadius = 2f;
    public float miniBulletMoveTime = 0.75f;

    #endregion

    #region Trail

    [Header("Trail")]
    public GameObject trailPrefab;
    public Timer trailTimer = new Timer(0.2f);
    public float trailError = 0.25f;

    #endregion

    #region Parabolic

    [Header("Parabolic Motion")]
    public float gravityVelocity = 9.8f;
    float currentVelocity = 0f;
    float currentHeight = 0f;

    #endregion

    int randomSeed = 0;
    bool hasMiniBullet = false;
    bool isMiniBullet = false;

    public void Initialize(
        Unit_Howitzer howitzer,
        Vector3 targetPosition,
        float moveTime,
        float startHeight = 0f,
        bool hasMiniBullet = true,
        bool isMiniBullet = false)
    {
        this.howitzer = howitzer;
        this.isMiniBullet = isMiniBullet;
        this.hasMiniBullet = hasMiniBullet;
        startPosition = transform.position;
        this.targetPosition = targetPosition;

        // Solves h0 + v·t − 0.5·g·t² = 0 so the height returns to zero at moveTime; with g 9.8, t
        // 1 and h0 0 this gives v = 4.9.
        currentVelocity = (0.5f * gravityVelocity * moveTime * moveTime - startHeight) / moveTime;
        currentHeight = startHeight;
        body.localPosition = new Vector3(0, currentHeight);

        moveEndTimer = new Timer(moveTime, false, false);
    }

    public void SetRandomSeed(int seed)
    {
        randomSeed = seed;
    }

    void Update()
    {
        // Uses the timer ratio from before this frame's update further down, so the position lags
        // the timer by one frame.
        transform.position = Vector3.Lerp(startPosition, targetPosition, moveEndTimer.Ratio);
        currentVelocity -= gravityVelocity * Time.deltaTime;
        currentHeight += currentVelocity * Time.deltaTime;
        if (moveEndTimer.Ratio >= 1f)
        {
            // Snaps the height to zero at the end so any integration drift doesn't leave the body
            // above or below the ground.
            currentHeight = 0f;
        }
        body.localPosition = new Vector3(0, currentHeight);

        if (trailTimer.Update(Time.deltaTime))
        {
            Vector3 randomPlace = transform.position + UnityEngine.Random.insideUnitSphere * trailError;
            SpriteFx pixFx = SpriteFx.Pool.Spawn(trailPrefab, randomPlace, null);
            pixFx.SetBodyYPos(body.localPosition.y);
        }

        if (moveEndTimer.Update(Time.deltaTime))
        {
            if (howitzer != null)
            {
                howitzer.Explode(transform.position, isMiniBullet);
                if (hasMiniBullet)
                {
                    // Seeding with randomSeed makes the ring's starting angle reproducible for a
                    // given seed.
                    System.Random random = new System.Random(randomSeed);
                    float randomAngle = (float)(random.NextDouble() * 360);
                    for (int i = 0; i < miniBulletCount; i++)
                    {
                        // Bullets are spaced evenly: a count of 3 puts them 120° apart, starting
                        // from the random angle.
                        float angle = randomAngle + ((360f / miniBulletCount) * i);
                        howitzer.FireBullet(transform.position, targetPosition + BratavexUtility.GetVector3FromAngle(angle) * miniBulletRadius, miniBulletMoveTime);
                    }
                }
            }

            if (howitzer != null)
            {
                howitzer.RemoveProjectile(this);
            }
            Destroy(gameObject);
        }
    }
}
