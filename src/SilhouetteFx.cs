/*
 * Pooled fading afterimage. SetSprite sets sprite, colour, scale and lifetime; Update then moves
 * it, eases its velocity toward a target and fades alpha from the colour's starting value to zero,
 * and despawns it when the timer fires. OnSpawn restores the material and sorting order captured
 * in Awake and zeroes velocity, so SetMaterial, SetSortingOrder and SetMoveVelocity only take
 * effect when called after it.
 */
using UnityEngine;
using UnityEngine.Rendering;

public class SilhouetteFx : ObjectPoolable
{
    public SpriteRenderer spriteRenderer;
    public SortingGroup sortingGroup;

    Timer timer = new Timer(1f);
    float alpha = 1f;

    Vector2 moveVelocity = Vector2.zero;
    Vector2 moveVelocityTo = Vector2.zero;
    float velocityChangeSpeed = 0f;

    Material defaultMaterial;
    int defaultSortingOrder;

    public static SingleObjectPoolingFactory<SilhouetteFx> Pool { get; set; }

    private void Awake()
    {
        defaultMaterial = spriteRenderer.material;
        defaultSortingOrder = sortingGroup.sortingOrder;
    }

    void Update()
    {
        if (timer.Update(Time.deltaTime))
        {
            Despawn();
        }
        else
        {
            transform.position += (Vector3)moveVelocity * Time.deltaTime;

            // Velocity changes by at most changeSpeed per second: with 1 and a 0.02 s frame, one
            // step moves it 0.02 toward the target.
            moveVelocity = Vector2.MoveTowards(moveVelocity, moveVelocityTo, velocityChangeSpeed * Time.deltaTime);

            Color c = spriteRenderer.color;
            // A starting alpha of 0.8 at timer ratio 0.5 gives 0.4.
            c.a = Mathf.Lerp(alpha, 0f, timer.Ratio);
            spriteRenderer.color = c;
        }
    }

    public void SetMoveVelocity(Vector2 fromVelocity, Vector2 toVelocity, float changeSpeed = 1f)
    {
        moveVelocity = fromVelocity;
        moveVelocityTo = toVelocity;
        velocityChangeSpeed = changeSpeed;
    }

    public void SetSprite(Sprite sprite, Color color, Vector3 scale, float time)
    {
        transform.localScale = scale;
        spriteRenderer.sprite = sprite;
        spriteRenderer.color = color;

        alpha = color.a;
        timer.SetTimer(0f);
        timer.time = time;
    }

    public void SetMaterial(Material material)
    {
        spriteRenderer.material = material;
    }

    public void SetSortingOrder(int sortingOrder)
    {
        sortingGroup.sortingOrder = sortingOrder;
    }

    public override void OnSpawn()
    {
        spriteRenderer.material = defaultMaterial;
        sortingGroup.sortingOrder = defaultSortingOrder;
        moveVelocity = Vector2.zero;
    }

    public override void OnDespawn()
    {
    }
}
