using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// The maps: the HUD minimap of the floor the player stands on, and the map panel the map key opens.
/// </summary>
public class MapTests : GameTest
{
    // The start floor draws its HUD map; the minimap shows it once the player is in it, and the player's icon
    // and map marker follow the player.
    [Fact]
    public void HudMinimapShowsTheFloorAndFollowsThePlayer()
    {
        PlayerAvatar player = StartHost();
        var viewer = UIManager.Instance.GetElement<UI_HUDMapViewer>();
        FloorGenerator floor = DungeonTests.FloorOf("Prologue_Start");
        HUDMapData room = floor.CreateHUDMapUI().Single();
        TickUntil(() => viewer.canvasGroup.alpha >= 1f, 300);

        Assert.True(viewer.IsVisible);
        Assert.Same(room.sprite, viewer.hudMapImage.texture);
        Assert.Equal(new Vector2(48, 36), viewer.hudMapImage.rectTransform.sizeDelta);
        RectTransform marker = viewer.characters.Single(c => c.character == player.transform).ui;
        Vector2 before = viewer.playerIcon.anchoredPosition;
        Assert.Equal(((Vector2)player.transform.position - room.bottomLeft) * 2f, before);

        player.ReqSetPosition(player.transform.position + new Vector3(3f, 2f), true);
        Tick(2);
        Assert.Equal(before + new Vector2(6f, 4f), viewer.playerIcon.anchoredPosition);
        Assert.Equal(viewer.playerIcon.anchoredPosition, marker.anchoredPosition);
        Assert.Empty(errors);
    }

    // In the first chapter's town the map key opens the town's designed map; its teleport point takes the player
    // there, and the key again closes the map.
    [Fact]
    public void MapKeyOpensTheTownsMapWhoseTeleportPointMovesThePlayer()
    {
        StartHost();
        Type("CHAPTER");
        GameStart.Click(Object.FindObjectOfType<UI_MessageBox_List>().GetComponentsInChildren<Button>().First(b => b.GetComponentInChildren<TMPro.TMP_Text>().text.StartsWith("6 ")));
        FloorData town = null;
        TickUntil(() => Player && (town = DungeonManager.Instance.FindFloorByName("TheRabbittown")) != null && Player.currentFloorGuid == town.guid
            && FloorGenerator.FindByGuid(town.guid) && FloorGenerator.FindByGuid(town.guid).GenerateSuccess, 600);
        PlayerAvatar player = Player;
        FloorGenerator floor = FloorGenerator.FindByGuid(town.guid);
        var panel = UIManager.Instance.GetElement<UI_MapPanel>();

        Press("OpenMapPanel");
        Assert.True(panel.IsOpened);
        Assert.Same(floor.mapInstance, panel.CurrentMap);
        Button point = panel.GetComponentsInChildren<Button>().Single(b => b.name == "ToMerchant");
        Assert.True(GameStart.Click(point));
        Vector3 target = floor.transform.Find("MerchantTeleportPoint").position;
        TickUntil(() => player.transform.position == target, 300);
        Assert.Equal(target, player.transform.position);

        Press("OpenMapPanel");
        Assert.False(panel.IsOpened);
        Assert.Empty(errors);
    }

    // A procedural floor's map holds its rooms, showing those the player has seen; the prologue's map key
    // opens no map.
    [Fact]
    public void ProceduralFloorsMapShowsTheRoomsSeen()
    {
        PlayerAvatar player = StartHost();
        FloorData next = DungeonManager.Instance.FindFloorByName("Prologue_Dungeon");
        DungeonManager.Instance.MoveFloor(player, next.guid);
        FloorGenerator floor = null;
        TickUntil(() => player.currentFloorGuid == next.guid && (floor = FloorGenerator.FindByGuid(next.guid)) && floor.GenerateSuccess, 3000);
        Tick(30);
        var panel = UIManager.Instance.GetElement<UI_MapPanel>();
        Press("OpenMapPanel");
        Assert.False(panel.IsOpened);

        panel.Open();
        panel.Show(player.currentFloorGuid);
        Assert.Same(floor.mapInstance, panel.CurrentMap);
        UI_Map.IRoom[] rooms = panel.CurrentMap.GetComponentsInChildren<UI_Map.IRoom>(true).Where(r => !r.IsRoad).ToArray();
        Assert.Equal(floor.CreateHUDMapUI().Count(), rooms.Length);
        Assert.True(rooms.Single(r => r.WorldRect.Contains(player.transform.position)).gameObject.activeSelf);
        Assert.Contains(rooms, r => !r.gameObject.activeSelf);
        Assert.True(panel.playerCursor.gameObject.activeSelf);
        Assert.Empty(errors);
    }

    // Where two rooms overlap, the minimap keeps to the first of them instead of switching every frame.
    [Fact]
    public void HudMinimapKeepsOneRoomWhereTwoOverlap()
    {
        StartHost();
        var viewer = UIManager.Instance.GetElement<UI_HUDMapViewer>();
        HUDMapData room = DungeonTests.FloorOf("Prologue_Start").CreateHUDMapUI().Single();
        TickUntil(() => viewer.canvasGroup.alpha >= 1f, 300);
        viewer.AddRoom(new[] { new HUDMapData { name = "Overlapping", bottomLeft = room.bottomLeft, topRight = room.topRight, sprite = new Texture2D(8, 8) } });

        for (int i = 0; i < 3; i++)
        {
            Tick();
            Assert.Same(room.sprite, viewer.hudMapImage.texture);
        }
        Assert.Empty(errors);
    }
}
