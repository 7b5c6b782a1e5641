using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// The duck, doctor and armed units of a run, made as the dev command line's SUMMON_POS makes them (their spawn
/// entities under data/AvatarSpawn), doing what their server entry points start through the clip events of their
/// animation sets: the doctor heals the wounded of its own faction, the duck merchant throws one of its weapons,
/// the duck smith dashes in with a hammer swing or a spin, a unit given a weapon swings it. And the town's
/// characters (data/Floor/TheRabbittown), met when the run restarts in the first chapter: the merchant spawner's traveling
/// merchant whose stall the player trades at, Kenney who greets the player coming near, the weapon stand.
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
        TickUntil(() => player.hp < hp, 120);

        Assert.True(player.hp < hp);
        Assert.InRange(Vector2.Distance(smith.transform.position, player.transform.position), 0f, 3f);
        TickUntil(() => !smith.IsAttacking, 60);
        Assert.False(smith.IsAttacking);
        // the hammer is put away by an RPC, which reaches the host's client on the next frame
        Tick();
        Assert.False(hammerFx.activeSelf);
        Assert.Equal(speed, smith.moveSpeed);
        Assert.True(smith.CanMove);
        Assert.Empty(errors);
    }

    [Fact]
    public void WeaponEquippedUnitSwingsTheWeaponItWasGiven()
    {
        PlayerAvatar player = StartHost();
        var unit = (Unit_WeaponEquipped)SummonNear(player, "WeaponEquipped", 1.5f);
        unit.EquipWeapon(WeaponDatabase.FindWeaponById(1));
        TickUntil(() => Vector2.Distance(unit.CurrentLookingPosition, player.transform.position) < 0.1f, 120);
        Assert.Equal(1, unit.weaponController.currentWeapon.entityId);
        float hp = player.hp;

        unit.StartAttack(0.5f);
        Tick();
        Assert.Contains(Object.FindObjectsByType<UI_AOEWarning_MeleeAttackLine>(FindObjectsSortMode.None), w => w.IsSpawned);
        TickUntil(() => player.hp < hp, 120);
        unit.StopAttack();

        Assert.True(player.hp < hp);
        Assert.Equal(EMonsterAttackPhase.None, unit.attackPhase);
        Assert.Empty(errors);
    }

    [Fact]
    public void TownMerchantSpawnerSetsOutAStallThePlayerBuysFrom()
    {
        StartHost();
        StartChapterOne();
        UnitAI_NewBasic merchant = Object.FindObjectsByType<MerchantSpawner>(FindObjectsSortMode.None).Single().spawner.SpawnedCharacter;
        Assert.Equal("TravelingMerchant", merchant.socialID);
        Assert.Equal("Merchant", merchant.Avatar.faction);
        Safe stall = merchant.MySafe;
        // A merchant-union vendor's stock: a potion, charms and tablets.
        Assert.Contains(stall.Inventory.inventoryMatrix.Values, i => i.EntityID == 0);
        Assert.True(stall.Inventory.inventoryMatrix.Count > 1);

        Player.ReqSetPosition(stall.transform.position + Vector3.down * 0.5f, true);
        Tick(10);
        Press("Player/Interactive");
        UI_ShopPanel shop = UIManager.Instance.GetElement<UI_ShopPanel>();
        Assert.True(shop.IsOpened);
        Assert.Same(merchant.Avatar, shop.ShopCharacter);
        Assert.Same(stall.Inventory, shop.Shop);

        // The goods lie in the panel's cells with their prices; a right click on one buys it.
        NewItemOwnInstance potion = stall.Inventory.inventoryMatrix.Values.First(i => i.EntityID == 0);
        UI_NewInventoryIcon cell = shop.shopInventoryIconList.Single(c => c.gameObject.activeSelf && c.X == potion.XIdx && c.Y == potion.YIdx);
        int price = int.Parse(shop.shopPriceTextList[shop.shopInventoryIconList.IndexOf(cell)].text);
        Player.AddMoney(500 - Player.Money);
        int merchantMoney = merchant.Avatar.Money;
        Click(cell.gameObject, PointerEventData.InputButton.Right);
        Assert.Equal(500, Player.Money);
        Click(UIManager.Instance.GetElement<UI_MessageBoxHolder>().GetComponentsInChildren<Button>().First(b => b.name == "YesButton").gameObject);

        Assert.Equal(500 - price, Player.Money);
        Assert.Equal(Player.Money.ToString(), shop.buyerGoldText.text);
        Assert.Equal(merchantMoney + price, merchant.Avatar.Money);
        Assert.Contains(Player.Inventory.inventoryMatrix.Values, i => i.EntityID == 0);
        Assert.Empty(errors);
    }

    [Fact]
    public void KenneyInTownGreetsThePlayerWhoComesNear()
    {
        StartHost();
        StartChapterOne();
        var talker = Object.FindObjectsByType<Grasstown_KenneyRewardTalker>(FindObjectsSortMode.None).Single();
        UnitAI_NewBasic kenney = talker.spawnedNPC;
        Assert.Equal("Kenney", kenney.socialID);
        UI_ConversationPanel panel = UIManager.Instance.GetElement<UI_ConversationPanel>();
        Tick(30);
        Assert.False(panel.IsOpened);

        Player.ReqSetPosition(kenney.transform.position + Vector3.right * 3f, true);
        TickUntil(() => panel.IsOpened, 30);

        Assert.True(panel.IsOpened);
        Assert.Same(Player, kenney.CurrentTalkingAvatar);
        Assert.True(SwitchManager.GetDestinySwitch("Grasstown_KenneyReward"));
        Assert.Empty(errors);
    }

    // Once the player teleports into the depths and the town is released, the Kenney its talker spawned and the safe
    // the town's merchant spawned for its stall go with it.
    [Fact]
    public void KenneyOfTheTownGoesWithTheTownFloor()
    {
        StartHost();
        StartChapterOne();
        UnitAI_NewBasic kenney = Object.FindObjectsByType<Grasstown_KenneyRewardTalker>(FindObjectsSortMode.None).Single().spawnedNPC;
        Safe safe = Object.FindObjectsByType<MerchantSpawner>(FindObjectsSortMode.None).Single().spawner.SpawnedCharacter.MySafe;
        FloorGenerator town = FloorGenerator.FindByGuid(Player.currentFloorGuid);

        Type("TELEPORT");
        Object.FindObjectsOfType<UI_TeleportButton>().Single(b => b.stage.name == "Prologue_Depths").OnClick();
        TickUntil(() => !town, 900);

        Assert.False(town);
        Assert.False(kenney);
        Assert.False(safe);
        Assert.Empty(errors);
    }

    [Fact]
    public void TownWeaponStandArmsThePlayerAndKeepsItAsTheStartingWeapon()
    {
        StartHost();
        StartChapterOne();
        TownWeaponStand stand = Object.FindObjectsByType<TownWeaponStand>(FindObjectsSortMode.None).Single();
        Assert.NotEqual(2, Player.GetComponent<PlayerLocalDataStorage>().defaultWeapon);

        Player.ReqSetPosition(stand.transform.position + Vector3.down * 0.5f, true);
        Tick(10);
        Press("Player/Interactive");
        Tick(2);

        Assert.Equal(2, Player.GetComponent<WeaponControllerSimple>().currentWeapon.entityId);
        Assert.Equal(2, Player.GetComponent<PlayerLocalDataStorage>().defaultWeapon);
        Assert.Equal(2, SaveManager.Current.GetInt("StartingWeaponID", -1));
        Assert.Empty(errors);
    }

    // The run restarted in the first chapter as its dev command does; it begins in the town.
    internal static void StartChapterOne()
    {
        Type("CHAPTER");
        Button six = UIManager.Instance.GetElement<UI_MessageBox_List>().GetComponentsInChildren<Button>()
            .First(b => b.GetComponentInChildren<TMP_Text>().text.StartsWith("6 "));
        Click(six.gameObject);
        TickUntil(() => Player && DungeonManager.Instance.raceId == 6 && DungeonManager.Instance.FindFloorByName("TheRabbittown")?.guid == Player.currentFloorGuid, 600);
        Assert.Equal(DungeonManager.Instance.FindFloorByName("TheRabbittown").guid, Player.currentFloorGuid);
    }

    // A click of that button of the pointer.
    internal static void Click(GameObject target, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
    {
        ExecuteEvents.Execute(target, new PointerEventData(EventSystem.current) { button = button }, ExecuteEvents.pointerClickHandler);
        Tick(2);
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

    [Fact]
    public void WeaponEquippedUnitsCancelledAttackLeavesNoWarning()
    {
        PlayerAvatar player = StartHost();
        var unit = (Unit_WeaponEquipped)SummonNear(player, "WeaponEquipped", 1.5f);
        unit.EquipWeapon(WeaponDatabase.FindWeaponById(1));
        TickUntil(() => Vector2.Distance(unit.CurrentLookingPosition, player.transform.position) < 0.1f, 120);

        unit.StartAttack(0.5f);
        Tick();
        Assert.Contains(Object.FindObjectsByType<UI_AOEWarning_MeleeAttackLine>(FindObjectsSortMode.None), w => w.IsSpawned);
        unit.CancelCurrentAction();

        Assert.DoesNotContain(Object.FindObjectsByType<UI_AOEWarning_MeleeAttackLine>(FindObjectsSortMode.None), w => w.IsSpawned);
        Assert.Empty(errors);
    }
}
