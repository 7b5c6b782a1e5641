/*
 * A ScrollRect whose drag scrolling can be turned off with canDrag while its drag callbacks keep
 * firing. Each override forwards to the base class only when canDrag is true. It then always calls
 * the matching Action if one is set, so listeners see drags even while scrolling is disabled.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UI_CustomScrollRect : ScrollRect
{
    public bool canDrag = true;
    public Action onBeginDrag;
    public Action onEndDrag;
    public Action<PointerEventData> onDrag;

    public override void OnBeginDrag(PointerEventData eventData)
    {
        if(canDrag)
        {
            base.OnBeginDrag(eventData);
        }

        if(onBeginDrag != null)
        {
            onBeginDrag();
        }
    }

    public override void OnDrag(PointerEventData eventData)
    {
        if(canDrag)
        {
            base.OnDrag(eventData);

        }

        if(onDrag != null)
        {
            onDrag(eventData);
        }
    }

    public override void OnEndDrag(PointerEventData eventData)
    {
        if(canDrag)
        {
            base.OnEndDrag(eventData);

        }

        if(onEndDrag != null)
        {
            onEndDrag();
        }
    }
}
