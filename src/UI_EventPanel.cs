/*
 * Component whose Start and Update have empty bodies.
 */
using UnityEngine;

public class UI_EventPanel : MonoBehaviour
{
    private void Start()
    {
        
    }

    private void Update()
    {
        
    }
}
