/*
 * An empty MonoBehaviour whose Start and Update do nothing.
 */
using Mirror;
using UnityEngine;
using UnityEngine.UI;

public class CutSceneTreeShop : MonoBehaviour
{
    void Start()
    {
        
    }

    void Update()
    {
        
    }
}
