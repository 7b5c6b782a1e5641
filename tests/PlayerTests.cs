using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

/// <summary>
/// The player's own jobs on the run's first floor, driven through the input actions the scene's PlayerInput
/// holds, as a player's keys and mouse drive them.
/// </summary>
public class PlayerTests : HostedGameTest
{
    InputAction Action(string name) => actions.FindAction("Player/" + name, true);

    // Walking goes at the avatar's move speed, a dash tap carries it at the dash's speed for the dash's time,
    // held dash makes it run faster, and the floor's wall stops it.
    [Fact]
    public void PlayerWalksDashesRunsAndStopsAtTheWall()
    {
        StartHost();
        PlayerAvatar player = Player;
        CharacterDash dash = player.GetComponent<CharacterDash>();
        Vector3 start = player.transform.position;

        Action("Move").SetValue(new Vector2(1, 0));
        Tick(60);
        Assert.InRange(player.transform.position.x - start.x, player.moveSpeed * 0.95f, player.moveSpeed * 1.05f);
        Assert.Equal(start.y, player.transform.position.y, 3);

        float x = player.transform.position.x;
        Press("Dash");
        Tick(10);
        float dashed = dash.dashSpeed * dash.dashTime;
        Assert.InRange(player.transform.position.x - x, dashed * 0.9f, dashed * 1.1f);

        // Back the other way with dash held: after the run's countdown the avatar runs.
        Tick(60);
        Action("Move").SetValue(new Vector2(-1, 0));
        Action("Dash").Press();
        Tick(30);
        x = player.transform.position.x;
        Tick(30);
        float runSpeed = player.moveSpeed * player.runSpeedMultiplier;
        Assert.True(player.IsRunning);
        Assert.InRange((x - player.transform.position.x) * 2f, runSpeed * 0.95f, runSpeed * 1.05f);

        // Prologue_Start's left wall stands at x = -12; the body (radius 0.3) stops against it.
        Tick(240);
        Assert.InRange(player.transform.position.x, -12f + 0.25f, -12f + 0.35f);
        Action("Dash").Release();
        Action("Move").SetValue(Vector2.zero);
    }

    // ADDWEAPON 1 equips the short sword; the mouse aims at a slime and a click of Fire swings at it.
    [Fact]
    public void ShortSwordSwingsFromFireAndHitsTheSlimeAimedAt()
    {
        StartHost();
        PlayerAvatar player = Player;
        WeaponControllerSimple weapons = player.GetComponent<WeaponControllerSimple>();
        weapons.EquipWeapon(false, 1);
        UnitAvatar slime = AvatarSpawnDatabase.Find("Slime").Spawn(0, player.transform.position + new Vector3(1.2f, 0), null);
        NetworkServer.Spawn(slime.gameObject);
        // Held where it stands, as a root holds it, so it does not walk into the player.
        slime.CanMove = false;
        Tick(2);
        errors.Clear();
        Assert.Equal(1, weapons.currentWeapon.entityId);
        Assert.Equal(weapons.mainWeaponParent, weapons.currentWeapon.mainWeapon.parent);

        // The mouse stays on the slime while the avatar turns toward it over a few frames.
        for (int i = 0; i < 10; i++)
        {
            Action("Aim").SetValue((Vector2)GameCamera.Instance.Camera.WorldToScreenPoint(slime.transform.position));
            Tick(1);
        }
        Press("Fire");
        Tick(10);

        Assert.True(weapons.attackDirection.x > 0f);
        Assert.Equal(slime.MaxHp - player.GetCustomStatUnsafe("PHYSICALDAMAGE"), slime.hp);
        Assert.Empty(errors);
    }
}
