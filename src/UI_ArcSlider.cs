using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Slider laid on an arc: the value (0..1) fills the arc and puts the handle on it between the
/// start and end angles. Setting value tells onValueChanged; SetValueWithoutNotify does not.
/// </summary>
public class UI_ArcSlider : MonoBehaviour, IMoveHandler
{
    [System.Serializable]
    public class ArcSliderEvent : UnityEvent<float>
    {
    }

    public Image fillImage;
    public RectTransform handle;
    public float radius = 40f;
    public float startAngle = 180f;
    public float endAngle = 0f;
    [Tooltip("게임패드 방향키 한 번에 움직이는 값")]
    public float step = 0.05f;

    public ArcSliderEvent onValueChanged = new ArcSliderEvent();

    [SerializeField]
    private float m_Value;

    public float value
    {
        get => m_Value;
        set
        {
            float clamped = Mathf.Clamp01(value);
            if (Mathf.Approximately(clamped, m_Value))
            {
                return;
            }
            m_Value = clamped;
            Refresh();
            onValueChanged.Invoke(m_Value);
        }
    }

    public void SetValueWithoutNotify(float input)
    {
        m_Value = Mathf.Clamp01(input);
        Refresh();
    }

    /// <summary>
    /// Moves the value by steps (gamepad left/right).
    /// </summary>
    public void Step(int direction)
    {
        value = m_Value + step * direction;
    }

    /// <summary>
    /// Left and right while the slider is selected (a pad's stick, the arrow keys) step the value.
    /// </summary>
    public void OnMove(AxisEventData eventData)
    {
        if (eventData.moveDir == MoveDirection.Left || eventData.moveDir == MoveDirection.Right)
        {
            Step(eventData.moveDir == MoveDirection.Right ? 1 : -1);
        }
    }

    private void Refresh()
    {
        if (fillImage)
        {
            fillImage.fillAmount = m_Value;
        }
        if (handle)
        {
            float angle = Mathf.Lerp(startAngle, endAngle, m_Value) * Mathf.Deg2Rad;
            handle.anchoredPosition = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
        }
    }
}
