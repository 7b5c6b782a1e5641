/*
 * Lists teleport destinations as buttons and lets the arrow keys move a highlight through them.
 * OnOpened builds one UI_TeleportButton per stage of the dungeon's race, but only when the
 * connected player is the server; OnClosed destroys them and resets the selection. Connect must
 * set the player before the panel opens, since OnOpened reads player.isServer. Enter runs the
 * highlighted button's click, which teleports and closes the panel.
 */
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// 인게임 상에서 텔레포트가 가능한 스테이지를 선택할 수 있는 메뉴.
/// </summary>
public class UI_TeleportPanel : UIBase, IUIPlayerSettable
{
    List<UI_TeleportButton> icons = new List<UI_TeleportButton>();
    public GameObject iconPrefab;
    public RectTransform contents;

    PlayerAvatar player;

    private int selectedIndex;
    
    public void Connect(GameObject playerObject)
    {
        player = playerObject.GetComponent<PlayerAvatar>();
    }

    public void Disconnect()
    {
        player = null;
    }

    void Update()
    {
        // Also guards UpdateSelection: with no icons the clamp below would give -1.
        if (icons.Count == 0) return;

        // 키보드 입력에 따른 선택 처리
        if (Keyboard.current.upArrowKey.wasPressedThisFrame)
        {
            UpdateSelection(-1); // 위로 이동
        }
        else if (Keyboard.current.downArrowKey.wasPressedThisFrame)
        {
            UpdateSelection(1); // 아래로 이동
        }
        else if (Keyboard.current.enterKey.wasPressedThisFrame)
        {
            if (selectedIndex >= 0 && selectedIndex < icons.Count)
            {
                icons[selectedIndex].OnClick(); // 선택된 텔레포트 버튼 실행
            }
        }
    }

    private void UpdateSelection(int direction)
    {
        // 기존 선택된 아이콘의 하이라이트 해제
        if (selectedIndex >= 0 && selectedIndex < icons.Count)
        {
            icons[selectedIndex].SetHighlight(false);
        }

        // 선택 인덱스를 조정
        selectedIndex += direction;
        // Clamped, not wrapped: up on the first item or down on the last keeps the same item
        // highlighted.
        selectedIndex = Mathf.Clamp(selectedIndex, 0, icons.Count - 1);

        // 새로운 선택된 아이콘 하이라이트
        icons[selectedIndex].SetHighlight(true);
    }

    public override void OnOpened()
    {
        base.OnOpened();

        IEnumerable<StageEntity> stages = null;
        // On a client the list stays empty, so the panel opens with no buttons.
        if (player.isServer)
        {
            stages = DungeonManager.Instance.Race.stages;
        }

        if(stages != null)
        {
            foreach (StageEntity stage in stages)
            {
                UI_TeleportButton ui = Instantiate(iconPrefab, contents).GetComponent<UI_TeleportButton>();
                ui.Initialize(this, stage);
                icons.Add(ui);
            }
        }
        if (icons.Count > 0)
        {
            selectedIndex = 0;
            icons[0].SetHighlight(true);
            // Makes the first button the default selection; OnClosed clears it together with the
            // buttons.
            defaultSelectable = icons[0].gameObject;

        }
    }

    public override void OnClosed()
    {
        base.OnClosed();

        foreach (UI_TeleportButton icon in icons)
        {
            Destroy(icon.gameObject);
        }

        icons.Clear();
        selectedIndex = 0;
        defaultSelectable=null;
    }
}
