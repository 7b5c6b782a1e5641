/*
 * Caches the FloorGenerator on this object in Awake and holds a refill timer.
 */
using UnityEngine;

public class TutorialFloor : MonoBehaviour
{
    private FloorGenerator floor;
    public Timer refillTimer = new Timer(1.2f);

    private void Awake() {
        floor = GetComponent<FloorGenerator>();
    }
}
