using UnityEngine;

/// <summary>
/// A stage's place on the old world map: the stage it stands for, marked as the starting point or
/// as the destination (with a "new" mark on the first visit).
/// </summary>
public class UI_WorldMap_Place : MonoBehaviour
{
    public StageEntity entity;

    private RectTransform _rectTransform;
    public RectTransform rectTransform
    {
        get
        {
            if (!_rectTransform)
            {
                _rectTransform = transform as RectTransform;
            }
            return _rectTransform;
        }
    }

    public GameObject startingMark;
    public GameObject destinationMark;
    public GameObject newMark;

    public bool IsStartingPoint { get; private set; }
    public bool IsDestination { get; private set; }

    public void SetStartingPoint()
    {
        IsStartingPoint = true;
        IsDestination = false;
        SetMarks(false);
    }

    public void SetDestinationPoint(bool isNew)
    {
        IsDestination = true;
        IsStartingPoint = false;
        SetMarks(isNew);
    }

    private void SetMarks(bool isNew)
    {
        if (startingMark)
        {
            startingMark.SetActive(IsStartingPoint);
        }

        if (destinationMark)
        {
            destinationMark.SetActive(IsDestination);
        }

        if (newMark)
        {
            newMark.SetActive(IsDestination && isNew);
        }
    }
}
