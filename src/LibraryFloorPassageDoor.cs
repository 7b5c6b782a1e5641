using UnityEngine;

/// <summary>
/// The lit frame of a library passage gate; the dorm core turns its lights off while the gate is
/// open and on again once it closes.
/// </summary>
public class LibraryFloorPassageDoor : MonoBehaviour
{
    /// <summary>
    /// Objects (lights, glowing sprites) that are on while the light is on.
    /// </summary>
    public GameObject[] lightObjects = new GameObject[0];

    public void LightOn()
    {
        SetLight(true);
    }

    public void LightOff()
    {
        SetLight(false);
    }

    void SetLight(bool value)
    {
        foreach (var lightObject in lightObjects)
        {
            if (lightObject)
            {
                lightObject.SetActive(value);
            }
        }
    }
}
