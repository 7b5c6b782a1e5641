/*
 * Turns this object by −360 degrees per unit of currentTime plus a curve offset. E.g. 0.25 gives
 * −90 degrees plus the curve value. The moon is reset to zero world rotation each frame so it
 * stays upright. Flare sprites found once at Start take their alpha from a curve.
 */
using UnityEngine;

public class SunAndMoon : MonoBehaviour
{
    public DayCycle dayCycle;
    public AnimationCurve offset;

    public Transform moon;

    public AnimationCurve flareAlpha;
    public Transform flares;
    private SpriteRenderer[] flaresRenderer;

    private void Start()
    {
        flaresRenderer = flares.GetComponentsInChildren<SpriteRenderer>();
    }

    void Update()
    {
        transform.eulerAngles = new Vector3(
            0, 0,
            -dayCycle.currentTime * 360
            + offset.Evaluate(dayCycle.currentTime));

        moon.eulerAngles = Vector3.zero;

        foreach (var flare in flaresRenderer)
        {
            flare.color = new Color(
                flare.color.r, 
                flare.color.g, 
                flare.color.b, 
                flareAlpha.Evaluate(dayCycle.currentTime));
        }
    }

    public void SetActiveFlares(bool active)
    {
        flares.gameObject.SetActive(active);
    }
}
