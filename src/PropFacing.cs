/*
 * Saves and restores which way a prop faces as XML, using the sign of the horizontal scale as the
 * direction. Export writes true when localScale.x is zero or positive, and Import writes that flag
 * back onto the current scale.
 */
using UnityEngine;
using System;
using System.Xml.Linq;
using Mirror;
using WaitUntil = UnityEngine.WaitUntil;
using Color = UnityEngine.Color;
using UnityEngine.Tilemaps;
using UnityEngine.Events;
using UnityEngine.Rendering.Universal;
using FMODUnity;
using FMOD.Studio;
using Task = System.Threading.Tasks.Task;
using Debug = UnityEngine.Debug;
using UnityStatus = UnityEngine.Networking.UnityWebRequest.Result;
using TextMeshProUGUI = TMPro.TextMeshProUGUI;
using Random = UnityEngine.Random;

public class PropFacing : MonoBehaviour, IXml
{
    public XElement Export()
    {
        var element = new XElement("propFacing");
        element.Add(new XElement("right", transform.localScale.x >= 0));
        return element;
    }

    public void Import(XElement element)
    {
        if (element == null) return;
        var propFacing = element.Element("propFacing");
        // A null element or a missing propFacing child returns early and leaves the scale
        // unchanged.
        if (propFacing == null) return;
        bool isRight = true;
        XElement rightElement = propFacing.Element("right");
        if (rightElement != null)
        {
            // An absent right child keeps the default of true, but an unparsable value makes
            // TryParse set isRight to false, so the prop faces left.
            bool.TryParse(rightElement.Value, out isRight);
        }
        
        // 원래 localScale의 절대값을 유지해야 애니메이션/노멀 모델의 크기 왜곡(축소/확대)을 방지할 수 있습니다.
        Vector3 scale = transform.localScale;
        // Example: a scale.x of -2 with isRight true becomes 2, and a scale.x of 2 with isRight
        // false becomes -2.
        scale.x = Mathf.Abs(scale.x) * (isRight ? 1 : -1);
        transform.localScale = scale;
    }
}
