using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The small box over a highlighted NPC (one that can be talked to): its name, kept over the NPC
/// while the interaction is highlighted.
/// </summary>
public class UI_SingleUnitSelectionInformation : UIBase
{
    public TextMeshProUGUI nameText;
    public Vector3 worldOffset = new Vector3(0f, 2f, 0f);

    public UnitAI_NewBasic Character { get; private set; }

    public void SetCharacter(UnitAI_NewBasic character)
    {
        Character = character;
        if (nameText)
        {
            nameText.text = character && character.Avatar ? character.Avatar.Name : "";
        }

        FollowCharacter();
    }

    private void LateUpdate()
    {
        // An NPC that died or was removed takes the box down.
        if (!Character || !Character.Avatar || Character.Avatar.IsDead)
        {
            Close();
            return;
        }

        FollowCharacter();
    }

    private void FollowCharacter()
    {
        if (!Character)
        {
            return;
        }

        Vector3 world = Character.transform.position + worldOffset;
        Camera cam = Camera.main;
        RectTransform parent = transform.parent as RectTransform;
        if (cam && parent && rectTransform)
        {
            Vector2 screen = RectTransformUtility.WorldToScreenPoint(cam, world);
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, screen, null, out Vector2 local))
            {
                rectTransform.localPosition = new Vector3(local.x, local.y, 0f);
                return;
            }
        }

        transform.position = world;
    }

    public override void OnClosed()
    {
        base.OnClosed();
        Character = null;
    }
}
