/*
 * Adds per-spawn randomness to SimpleMover. Each SpriteFx spawn rolls an angle offset and a speed
 * offset within half the random range on either side, so speed 3 with randomMoveSpeed 3 moves
 * between 1.5 and 4.5 per second.
 */
using UnityEngine;

public class SimpleMover_Random : SimpleMover
{
    public SpriteFx spriteFx;
    public float randomMoveSpeed = 3f;
    public float randomMoveAngle = 0f;

    private float rAngle = 0f;
    private float rSpeed = 0f;

    private void Awake()
    {
        spriteFx.onSpawned += OnSpawned;
    }

    void OnSpawned()
    {
        rAngle = Random.Range(randomMoveAngle * -0.5f, randomMoveAngle * 0.5f);
        rSpeed = Random.Range(randomMoveSpeed * -0.5f, randomMoveSpeed * 0.5f);
    }

    void Update()
    {
        transform.position += BratavexUtility.GetVector3FromAngle(moveAngle + rAngle) * (moveSpeed + rSpeed) * Time.deltaTime;
    }
}
