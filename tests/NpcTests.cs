using System.Linq;
using Mirror;
using UnityEngine;
using Xunit;

/// <summary>
/// The duck and doctor units of a run, made as the dev command line's SUMMON_POS makes them (their spawn
/// entities under data/AvatarSpawn), doing what their server entry points start, through the clip events of their
/// animation sets: the duck merchant throws one of its weapons; the duck smith dashes in with a hammer swing or a spin; the doctor heals the wounded of its own faction (a doctor on the player's side heals the player).
/// </summary>
public class NpcTests : GameTest
{
    [Fact]
    public void DoctorHealsTheWoundedOfItsOwnFactionOnly()
    {
        // A doctor on the player's side, beside the player and a wounded merchant-union slime.
        PlayerAvatar player = StartHost();
        Vector3 at = player.transform.position + new Vector3(4, 0);
        var doctor = (Unit_Doctor)CombatTests.Summon("Doctor", at, "Player");
        UnitAvatar slime = CombatTests.Summon("Slime", at + new Vector3(1, 0.3f), "Merchant");
        player.ReqSetPosition(at + Vector3.right, true);
        Tick(2);
        slime.Networkhp = 5;
        doctor.Networkhp = 5;
        player.Networkhp = player.MaxHp - 20;

        doctor.Aim(player.transform.position);
        doctor.StartHeal();
        Assert.False(doctor.CanMove);
        TickUntil(() => player.hp == player.MaxHp, 120);

        Assert.Equal(player.MaxHp, player.hp);
        Assert.Equal(5, slime.hp);
        Assert.Equal(5, doctor.hp);
        TickUntil(() => doctor.CanMove, 30);
        Assert.True(doctor.CanMove);
        Assert.Empty(errors);
    }

    [Fact]
    public void DuckMerchantThrowsTheWeaponItPicked()
    {
        PlayerAvatar player = StartHost();
        var duck = (Unit_DuckMerchant)SummonNear(player, "DuckMerchant", 6);
        // The AI turns its aim toward the player before it throws.
        TickUntil(() => Vector2.Distance(duck.CurrentLookingPosition, player.transform.position) < 0.1f, 120);
        SpriteRenderer weapon = duck.weaponRenderer;
        float hp = player.hp;

        duck.Attack();
        TickUntil(() => weapon.sprite, 60);
        Assert.Contains(weapon.sprite, duck.weaponSprites);
        Assert.InRange(duck.weaponIndex, 1, 6);
        TickUntil(() => player.hp < hp, 120);

        Assert.True(player.hp < hp);
        Assert.Null(weapon.sprite);
        TickUntil(() => !duck.IsAttacking, 30);
        Assert.False(duck.IsAttacking);
        Assert.Empty(errors);
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    public void DuckSmithDashesInAndHitsWithItsHammer(int attack)
    {
        PlayerAvatar player = StartHost();
        var smith = (Unit_DuckSmith)SummonNear(player, "DuckSmith", 6);
        TickUntil(() => Vector2.Distance(smith.CurrentLookingPosition, player.transform.position) < 0.1f, 120);
        GameObject hammerFx = smith.hammerFxAnimator.gameObject;
        float speed = smith.moveSpeed, hp = player.hp;

        smith.StartAttack(attack);
        Tick();
        Assert.True(smith.IsAttacking);
        // Only the spin swings the hammer about.
        Assert.Equal(attack == 1, hammerFx.activeSelf);
        for (int i = 0; i < 80; i++) { Tick(); System.Console.WriteLine("DBG " + smith.transform.position + " " + smith.TopdownActor.animator.CurrentStateName + " ph " + smith.attackPhase + " look " + smith.CurrentLookingPosition+" hp "+player.hp + " ms " + smith.moveSpeed + " " + string.Join(",", Object.FindObjectsByType<ProjectileBase>(FindObjectsSortMode.None).Select(p => p.name + p.transform.position))); }

        Assert.True(player.hp < hp);
        Assert.InRange(Vector2.Distance(smith.transform.position, player.transform.position), 0f, 3f);
        TickUntil(() => !smith.IsAttacking, 60);
        Assert.False(smith.IsAttacking);
        Assert.False(hammerFx.activeSelf);
        Assert.Equal(speed, smith.moveSpeed);
        Assert.True(smith.CanMove);
        Assert.Empty(errors);
    }

    /// <summary>A unit summoned at that distance to the player's right, once its AI has the player as its target.</summary>
    static UnitAvatar SummonNear(PlayerAvatar player, string id, float distance)
    {
        UnitAvatar unit = CombatTests.Summon(id, player.transform.position + new Vector3(distance, 0));
        UnitAI_NewBasic ai = unit.GetComponent<UnitAI_NewBasic>();
        TickUntil(() => ai.CurrentTarget == player, 60);
        Assert.Same(player, ai.CurrentTarget);
        return unit;
    }
}
