using System.Collections.Generic;
using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

/// <summary>
/// Quest objectives of other kinds, taken on through the player's QuestController.
/// </summary>
public class QuestTests2 : GameTest
{
    static InputAction Action(string name) => Actions.FindAction("Player/" + name, true);

    static QuestController Accept(string npc, string id, List<string> cleared)
    {
        QuestController quests = Player.GetComponent<QuestController>();
        quests.OnQuestCleared += q => cleared.Add(q.ID);
        quests.AcceptQuest(QuestDatabase.FindDestinyQuestByNPC(npc).Single(q => q.id == id));
        Assert.True(quests.IsDoingQuest(id));
        return quests;
    }

    [Fact]
    public void CharmQuestIsClearedByTheFirstCharmGained()
    {
        StartHost();
        var cleared = new List<string>();
        Accept("Kenney", "Destiny_Kenney_Charm", cleared);

        Type("ADDITEM 0 1");
        Tick(2);
        Assert.Empty(cleared);

        Type("ADDITEM 300 1");
        Tick(2);
        Assert.Equal(new[] { "Destiny_Kenney_Charm" }, cleared);
    }

    // The short sword's shield (held sub fire) takes the slime's touches: the first one right after it goes up is a
    // perfect guard, which a plain-guard objective does not count; the next one clears it.
    [Fact]
    public void GuardQuestCountsOnlyPlainGuards()
    {
        StartHost();
        Type("ADDWEAPON 1");
        Tick(2);
        var cleared = new List<string>();
        QuestController quests = Accept("Kenney", "Destiny_Kenney_Guard", cleared);
        UnitAvatar slime = AvatarSpawnDatabase.Find("Slime").Spawn(0, Player.transform.position + new Vector3(1f, 0), null);
        NetworkServer.Spawn(slime.gameObject);
        TickUntil(() => Player.hp < Player.MaxHp, 120);
        AimAt(slime, 14);

        Action("SubFire").Press();
        AimAt(slime, 2);
        Assert.True(Player.isGuardEnabled);
        for (int i = 0; i < 120 && Player.MP == Player.MaxMp; i++)
        {
            AimAt(slime, 1);
        }
        Assert.Equal(Player.MaxMp - 5, Player.MP);
        Assert.Empty(cleared);
        for (int i = 0; i < 120 && cleared.Count == 0; i++)
        {
            AimAt(slime, 1);
        }
        Assert.Equal(new[] { "Destiny_Kenney_Guard" }, cleared);
        Assert.False(quests.IsDoingQuest("Destiny_Kenney_Guard"));
    }

    void AimAt(UnitAvatar unit, int frames)
    {
        for (int i = 0; i < frames; i++)
        {
            Action("Aim").SetValue((Vector2)GameCamera.Instance.Camera.WorldToScreenPoint(unit.transform.position));
            Tick(1);
        }
    }
}
