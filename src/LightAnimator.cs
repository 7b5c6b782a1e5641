/*
 * Colors a 2D light from a gradient using the progress ratio of a timer advanced each frame;
 * Initialize restarts it at the gradient's first color.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;

public class LightAnimator : MonoBehaviour
{
    public Light2D light2D;
    public Gradient colorOverTime = new();

    public Timer animationTimer = new(1.0f);
    private void Awake()
    {
        // Falls back to a Light2D on the same object.
        if(light2D == null)
            light2D = GetComponent<Light2D>();
    }
    private void Update()
    {
        animationTimer.AddTimer(Time.deltaTime);
        light2D.color = colorOverTime.Evaluate(animationTimer.Ratio);
    }

    public void Initialize()
    {
        animationTimer.SetTimer(0.0f);
        light2D.color = colorOverTime.Evaluate(0.0f);
    }
}
