/*
 * Sets up title-screen parallax layers at start. Every layer is first cleared with no sprite. Then
 * each layer that has a layerDatas entry at the same index gets that entry's sprite, offset, ratio
 * and repeat flags.
 */
using System.Collections.Generic;
using UnityEngine;

public class TitleCamera : MonoBehaviour
{
    public TargetTracker targetTracker;
    public ParallaxScrollLayer[] layers = new ParallaxScrollLayer[0];
    public List<ScrollLayerData> layerDatas = new List<ScrollLayerData>();

    public Camera Camera
    {
        get;
        private set;
    }

    private void Awake()
    {
        Camera = GetComponent<Camera>();
    }

    private void Start()
    {
        for (int i = 0; i < layers.Length; ++i)
        {
            layers[i].SetBackground(Camera, null, Vector2.zero, 0f, false, false);
        }

        // Extra entries on either side are ignored; layers with no data stay blank.
        int loopCount = Mathf.Min(layers.Length, layerDatas.Count);
        for (int i = 0; i < loopCount; ++i)
        {
            var data = layerDatas[i];
            layers[i].SetBackground(Camera, data.sprite, data.offset, data.ratio, data.repeatX, data.repeatY);
        }
    }
}
