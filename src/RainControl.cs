using UnityEngine;

/// <summary>
/// Rain weather around the camera: its particle systems play while active, with the objects that
/// go with it (overlay, sound).
/// </summary>
public class RainControl : MonoBehaviour
{
    public ParticleSystem[] particleSystems = new ParticleSystem[0];
    public GameObject[] activeObjects = new GameObject[0];

    private bool isActive;

    public void SetActive(bool value)
    {
        // Stopping lets the falling particles finish instead of cutting them off.
        if (value && !isActive)
        {
            foreach (ParticleSystem ps in particleSystems)
            {
                if (ps)
                {
                    ps.Play(true);
                }
            }
        }
        else if (!value && isActive)
        {
            foreach (ParticleSystem ps in particleSystems)
            {
                if (ps)
                {
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }
            }
        }
        isActive = value;

        foreach (GameObject activeObject in activeObjects)
        {
            if (activeObject)
            {
                activeObject.SetActive(value);
            }
        }
    }
}
