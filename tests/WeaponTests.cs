using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

/// <summary>
/// Each weapon class as a player plays it: equipped through the dev command line (ADDWEAPON), swung and used
/// through the input actions (Fire, SubFire, Reload, Dash) against a slime, with the weapon kind's layer of the
/// player's controller playing the clips whose events drive the weapon.
/// </summary>
public class WeaponTests : GameTest
{
    static InputAction Action(string name) => Actions.FindAction("Player/" + name, true);

    // Held sub fire charges the whirlwind (the charge state's clip tells the weapon it started); released before
    // the charge completes nothing happens, released after it the whirlwind costs 40 MP and hits the slime for
    // 1.5 x 16; a fire press then swings the great sword (16) and kills it.
    [Fact]
    public void GreatSwordChargesAndReleasesTheWhirlwind()
    {
        WeaponControllerSimple weapons = Equip(2, out PlayerAvatar player);
        WeaponSimple_GreatSword sword = Assert.IsType<WeaponSimple_GreatSword>(weapons.currentWeapon);
        UnitAvatar slime = RootedSlime(player.transform.position + new Vector3(1.2f, 0));
        AimAt(slime, 5);

        Action("SubFire").Press();
        AimAt(slime, 20);
        Assert.True(sword.sweepSwing);
        Action("SubFire").Release();
        AimAt(slime, 30);
        Assert.False(sword.sweepSwing);
        Assert.Equal(slime.MaxHp, slime.hp);
        Assert.Equal(player.MaxMp, player.MP);

        Action("SubFire").Press();
        AimAt(slime, 50);
        Assert.Equal(1f, weapons.chargingRatioForUI);
        Action("SubFire").Release();
        AimAt(slime, 2);
        Assert.Equal(10, weapons.currentWeaponSwing);
        Assert.Equal(player.MaxMp - 40, player.MP);
        AimAt(slime, 40);
        Assert.Equal(slime.MaxHp - 24f, slime.hp);
        Assert.Equal(-1, weapons.currentWeaponSwing);

        Action("Fire").Press();
        AimAt(slime, 5);
        Action("Fire").Release();
        AimAt(slime, 40);
        Assert.True(slime.IsDead);
        Assert.Equal(0, player.blockMoveByInput);
        Assert.Empty(errors);
    }

    // A slime touching the player: sub fire parries (6 MP) and its window takes the slime's next touch, which
    // charges the dagger's fury; sub fire with fury spends it on the fury strike (2 x 8), and fire swings (8).
    [Fact]
    public void DaggerParriesTheSlimeAndSpendsTheFury()
    {
        WeaponControllerSimple weapons = Equip(3, out PlayerAvatar player);
        WeaponSimple_Dagger dagger = Assert.IsType<WeaponSimple_Dagger>(weapons.currentWeapon);
        UnitAvatar slime = Slime(player.transform.position + new Vector3(1f, 0));
        TickUntil(() => player.hp < player.MaxHp, 120);
        Assert.True(player.hp < player.MaxHp, "the slime touched the player");
        float hp = player.hp;

        Press("SubFire");
        AimAt(slime, 2);
        Assert.Equal(player.MaxMp - 6, player.MP);
        AimAt(slime, 22);
        Assert.Equal(1, dagger.currentFury);
        Assert.Equal(hp, player.hp);
        AimAt(slime, 10);
        Assert.Equal(-1, weapons.currentWeaponSwing);

        Press("SubFire");
        AimAt(slime, 30);
        Assert.Equal(0, dagger.currentFury);
        Assert.Equal(slime.MaxHp - 16f, slime.hp);
        Assert.Equal(-1, weapons.currentWeaponSwing);

        Press("Fire");
        AimAt(slime, 20);
        Assert.Equal(slime.MaxHp - 24f, slime.hp);
        Assert.Equal(-1, weapons.currentWeaponSwing);
        Assert.Empty(errors);
    }

    // Held fire shoots the crossbow's magazine (6 arrows of 4) at the slime and the last one starts the reload,
    // which refills it after its 2 s; the reload key reloads a magazine that is not full, and sub fire shoots the
    // fire bullet (10 MP, 3 x 4), which kills the slime.
    [Fact]
    public void CrossbowEmptiesItsMagazineReloadsAndFiresTheBullet()
    {
        WeaponControllerSimple weapons = Equip(4, out PlayerAvatar player);
        WeaponSimple_Crossbow crossbow = Assert.IsType<WeaponSimple_Crossbow>(weapons.currentWeapon);
        UnitAvatar slime = RootedSlime(player.transform.position + new Vector3(3f, 0));
        AimAt(slime, 20);

        Action("Fire").Press();
        AimAt(slime, 45);
        Action("Fire").Release();
        Assert.Equal(0, crossbow.ammoInCurrentMagazine);
        Assert.True(crossbow.isReloading);
        AimAt(slime, 10);
        Assert.Equal(slime.MaxHp - 6 * 4f, slime.hp);
        AimAt(slime, 120);
        Assert.False(crossbow.isReloading);
        Assert.Equal(6, crossbow.ammoInCurrentMagazine);

        // A tap after a pause shoots at once (the fire interval, 0.08 s, has long passed).
        Action("Fire").Press();
        AimAt(slime, 1);
        Action("Fire").Release();
        AimAt(slime, 10);
        Assert.Equal(5, crossbow.ammoInCurrentMagazine);
        Assert.Equal(slime.MaxHp - 7 * 4f, slime.hp);
        Press("Reload");
        Assert.True(crossbow.isReloading);
        AimAt(slime, 125);
        Assert.Equal(6, crossbow.ammoInCurrentMagazine);

        Press("SubFire");
        Assert.Equal(player.MaxMp - 10, player.MP);
        AimAt(slime, 30);
        Assert.True(slime.IsDead);
        Assert.Equal(-1, weapons.currentWeaponSwing);
        Assert.Empty(errors);
    }

    // With the katana's dash stack granted (KATANADASHSTACK, as an addon grants it), each dash adds a stack and
    // the stacks fix the attack speed at 300%: a swing (6) then takes a third of its 0.35 s and spends a stack;
    // with none left the swing is back to its own length.
    [Fact]
    public void KatanaDashStacksSpeedUpItsSwings()
    {
        WeaponControllerSimple weapons = Equip(5, out PlayerAvatar player);
        WeaponSimple_Katana katana = Assert.IsType<WeaponSimple_Katana>(weapons.currentWeapon);
        player.AddCustomStatUnsafe("KATANADASHSTACK", 1);
        // (A dash charge comes back 0.9 s after the 0.2 s dash.)
        Press("Dash");
        Tick(70);
        Press("Dash");
        Tick(40);
        Assert.Equal(2, katana.dashStackCounter);
        Assert.Equal(300, player.GetCustomStatUnsafe("FIXEDATTACKSPEED"));
        UnitAvatar slime = RootedSlime(player.transform.position + new Vector3(1.2f, 0));
        AimAt(slime, 10);

        for (int stack = 1; stack >= 0; stack--)
        {
            Press("Fire");
            AimAt(slime, 7);
            Assert.Equal(-1, weapons.currentWeaponSwing);
            Assert.Equal(stack, katana.dashStackCounter);
        }
        Assert.Equal(slime.MaxHp - 12f, slime.hp);
        Assert.Equal(0, player.GetCustomStatUnsafe("FIXEDATTACKSPEED"));

        Press("Fire");
        AimAt(slime, 7);
        Assert.Equal(0, weapons.currentWeaponSwing);
        AimAt(slime, 16);
        Assert.Equal(-1, weapons.currentWeaponSwing);
        Assert.Equal(slime.MaxHp - 18f, slime.hp);
        Assert.Empty(errors);
    }

    // Sub fire sheathes the katana (its sheath clip tells the weapon the sheath began, then that the blade is in);
    // fire while sheathed draws the sheath attack (6 MP, 2 x 6) once its 0.75 s has passed, not a swing; sub fire
    // again draws the blade, and fire swings (6).
    [Fact]
    public void KatanaSheathesAndDrawsTheSheathAttack()
    {
        WeaponControllerSimple weapons = Equip(5, out PlayerAvatar player);
        WeaponSimple_Katana katana = Assert.IsType<WeaponSimple_Katana>(weapons.currentWeapon);
        UnitAvatar slime = RootedSlime(player.transform.position + new Vector3(1.2f, 0));
        AimAt(slime, 50);

        Press("SubFire");
        AimAt(slime, 20);
        Assert.True(katana.sheathStateEnabled);
        Assert.True(katana.isBladeSheathed);
        Assert.False(katana.isSheathAnimationRunning);

        Press("Fire");
        AimAt(slime, 2);
        Assert.Equal(player.MaxMp - 6, player.MP);
        AimAt(slime, 20);
        Assert.Equal(slime.MaxHp - 12f, slime.hp);
        Assert.Equal(-1, weapons.currentWeaponSwing);

        Press("SubFire");
        AimAt(slime, 20);
        Assert.False(katana.sheathStateEnabled);
        Assert.False(katana.isBladeSheathed);
        Press("Fire");
        AimAt(slime, 30);
        Assert.Equal(slime.MaxHp - 18f, slime.hp);
        Assert.Empty(errors);
    }

    // Held fire draws the bow (its string shows the draw frames); released before the 0.8 s draw is full it shoots
    // nothing; released full, an arrow hits the slime for 12.
    [Fact]
    public void BowShootsOnlyWhenFullyDrawn()
    {
        WeaponControllerSimple weapons = Equip(7, out PlayerAvatar player);
        WeaponSimple_Bow bow = Assert.IsType<WeaponSimple_Bow>(weapons.currentWeapon);
        UnitAvatar slime = RootedSlime(player.transform.position + new Vector3(3f, 0));
        AimAt(slime, 5);

        Action("Fire").Press();
        AimAt(slime, 24);
        Assert.InRange(bow.pullTriggerRatio, 0.4f, 0.6f);
        Assert.Same(bow.pullTriggerSprite[1], bow.stringRenderer.sprite);
        Action("Fire").Release();
        AimAt(slime, 40);
        Assert.Equal(slime.MaxHp, slime.hp);

        Action("Fire").Press();
        AimAt(slime, 55);
        Assert.Equal(1f, bow.pullTriggerRatio);
        Action("Fire").Release();
        AimAt(slime, 40);
        Assert.Equal(slime.MaxHp - 12f, slime.hp);
        Assert.Empty(errors);
    }

    // Held fire swings the staff again as each swing ends (12 a swing). Sub fire spends 5 MP on the smash, whose
    // swing guards a 200 degree arc towards the aim: the slime's touch then is blocked, not taken.
    [Fact]
    public void QuarterStaffRepeatsItsSwingAndGuardsWhileSmashing()
    {
        WeaponControllerSimple weapons = Equip(6, out PlayerAvatar player);
        Assert.IsType<WeaponSimple_QuartterStaff>(weapons.currentWeapon);
        UnitAvatar slime = Slime(player.transform.position + new Vector3(1f, 0));
        TickUntil(() => player.hp < player.MaxHp, 120);
        float hp = player.hp;

        Press("SubFire");
        AimAt(slime, 2);
        Assert.Equal(player.MaxMp - 5, player.MP);
        Assert.True(player.isGuardEnabled);
        AimAt(slime, 26);
        Assert.False(player.isGuardEnabled);
        Assert.Equal(hp, player.hp);
        Assert.True(player.MP < player.MaxMp - 5, "the guard took the touch");
        Assert.Equal(slime.MaxHp - 12f, slime.hp);

        Action("Fire").Press();
        AimAt(slime, 40);
        Action("Fire").Release();
        AimAt(slime, 30);
        Assert.True(slime.IsDead, "two swings of 12 took the slime's last 18");
        Assert.Equal(-1, weapons.currentWeaponSwing);
        Assert.Empty(errors);
    }

    // Held sub fire raises the short sword's shield (its guard clip starts the guard). The slime's touch right after
    // the shield goes up is a perfect guard (5 MP, the perfect guard buff); a later one a plain guard (10 MP, the
    // guard buff); neither costs hp. Released, the guard ends and the next touch hurts.
    [Fact]
    public void ShortSwordGuardsWhileSubFireIsHeld()
    {
        WeaponControllerSimple weapons = Equip(1, out PlayerAvatar player);
        WeaponSimple_SwordAndShield sword = Assert.IsType<WeaponSimple_SwordAndShield>(weapons.currentWeapon);
        UnitAvatar slime = Slime(player.transform.position + new Vector3(1f, 0));
        TickUntil(() => player.hp < player.MaxHp, 120);
        float hp = player.hp;
        // (The slime touches again 18 frames later.)
        AimAt(slime, 14);

        Action("SubFire").Press();
        AimAt(slime, 2);
        Assert.True(player.isGuardEnabled);
        for (int i = 0; i < 120 && player.MP == player.MaxMp; i++)
        {
            AimAt(slime, 1);
        }
        Assert.Equal(player.MaxMp - 5, player.MP);
        Assert.True(player.GetBuffInstanceByPrefab(sword.perfectGuardBuffPrefab));
        float mp = player.MP;
        for (int i = 0; i < 120 && !player.GetBuffInstanceByPrefab(sword.buffPrefab); i++)
        {
            mp = player.MP;
            AimAt(slime, 1);
        }
        Assert.True(player.GetBuffInstanceByPrefab(sword.buffPrefab));
        // (MP comes back meanwhile.)
        Assert.InRange(player.MP, mp - 10, mp - 9);
        Assert.Equal(hp, player.hp);

        Action("SubFire").Release();
        AimAt(slime, 10);
        Assert.False(player.isGuardEnabled);
        TickUntil(() => player.hp < hp, 120);
        Assert.True(player.hp < hp, "the slime's touch hurt");
        Assert.Empty(errors);
    }

    // The weapon given by id through the dev command line, on the host's player.
    WeaponControllerSimple Equip(int weaponId, out PlayerAvatar player)
    {
        player = StartHost();
        WeaponControllerSimple weapons = player.GetComponent<WeaponControllerSimple>();
        Type("ADDWEAPON " + weaponId);
        Tick(2);
        Assert.Equal(weaponId, weapons.currentWeapon.entityId);
        return weapons;
    }

    // A slime summoned at the position; it goes for the player.
    static UnitAvatar Slime(Vector3 position)
    {
        UnitAvatar slime = AvatarSpawnDatabase.Find("Slime").Spawn(0, position, null);
        NetworkServer.Spawn(slime.gameObject);
        return slime;
    }

    // A slime held where it stands, as a root holds it, so it does not walk into the player.
    static UnitAvatar RootedSlime(Vector3 position)
    {
        UnitAvatar slime = Slime(position);
        slime.CanMove = false;
        Tick(2);
        return slime;
    }

    // The mouse stays on the unit for the frames given, as the avatar and the camera move.
    void AimAt(UnitAvatar unit, int frames)
    {
        for (int i = 0; i < frames; i++)
        {
            Action("Aim").SetValue((Vector2)GameCamera.Instance.Camera.WorldToScreenPoint(unit.transform.position));
            Tick(1);
        }
    }
}
