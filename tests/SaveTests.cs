/*
 * Exercises SaveManager through its public calls on a fresh slot per test. Each test creates or
 * loads a profile and usually a run, sets values and starts Save. It then ticks until the write
 * has ended and reads the files back from SaveData.CommonPath, either through SaveManager or
 * through a separate SaveData. The static OnSaveBegin and OnSaveEnd events feed two counters.
 * Those counters, together with SaveManager.IsSaving, decide when a write is over.
 */
using System;
using System.IO;
using Mirror;
using UnityEngine;
using Xunit;

/// <summary>
/// Saving as the game does it: the title binds a profile and its run (SaveManager.CreateNew /
/// CreateNewTMP / Load / LoadTMP), SaveManager.Save copies and writes them and the runner finishes
/// the cycle with OnSaveEnd.
/// </summary>
public class SaveTests : GameTest
{
    /// <summary>
    /// Eight hex digits of a new Guid make the slot name unique per test instance, so one test's
    /// files never collide with another's.
    /// </summary>
    readonly string slot = "TEST" + Guid.NewGuid().ToString("N").Substring(0, 8);
    int begun;
    int ended;

    public SaveTests()
    {
        // The events are static and xUnit builds one instance per test. Each instance therefore
        // subscribes here and unsubscribes in Dispose; otherwise earlier instances would keep
        // counting later saves.
        SaveManager.OnSaveBegin += HandleBegin;
        SaveManager.OnSaveEnd += HandleEnd;
    }

    public override void Dispose()
    {
        SaveManager.OnSaveBegin -= HandleBegin;
        SaveManager.OnSaveEnd -= HandleEnd;
        base.Dispose();
    }

    void HandleBegin() => begun++;
    void HandleEnd() => ended++;

    string PathOf(string file) => Path.Combine(SaveData.CommonPath, file);

    void TickUntilSaved(int saves)
    {
        // Ticks, at most 600 times, until at least the given number of saves have ended and the
        // state is back to None. With saves = 2 it keeps ticking past the first OnSaveEnd. It
        // asserts nothing itself, so callers check ended afterwards.
        for (int i = 0; i < 600 && (ended < saves || SaveManager.IsSaving != SaveManager.ESaveState.None); i++)
        {
            Tick();
        }
    }

    [Fact]
    public void SaveWritesProfileAndRunReachesOnSaveEndAndLoadsBack()
    {
        SaveManager.CreateNew(slot);
        SaveManager.CreateNewTMP(slot);
        SaveManager.Current.SetString("PlayerName", "Tester");
        SaveManager.Current.SetInt("Sapphire", 42);
        SaveManager.Current.SetBool("DestinySwitch_PrologueClear", true);
        SaveManager.CurrentRun.SetFloat("Player0HP", 12.5f);
        SaveManager.CurrentRun.SetLong("Player0SteamID", 76561198000000001L);

        SaveManager.Save(true, true);

        // By the time Save returns, OnSaveBegin has already fired and the state reads Saving;
        // OnSaveEnd only arrives after further ticks.
        Assert.Equal(1, begun);
        Assert.Equal(SaveManager.ESaveState.Saving, SaveManager.IsSaving);
        TickUntilSaved(1);
        Assert.Equal(1, ended);
        Assert.Equal(SaveManager.ESaveState.None, SaveManager.IsSaving);
        Assert.True(File.Exists(PathOf(slot + ".sav")));
        Assert.True(File.Exists(PathOf(slot + "TMP.sav")));
        // Besides the profile file (slot.sav) and the run file (slotTMP.sav), the save leaves at
        // least one backup whose name starts with slot + "backup_".
        Assert.NotEmpty(Directory.GetFiles(SaveData.CommonPath, slot + "backup_*.sav"));

        // Releasing first makes the asserts below read what Load and LoadTMP bring back from disk,
        // not values still held in memory.
        SaveManager.Release();
        Assert.True(SaveManager.Load(slot));
        Assert.True(SaveManager.LoadTMP(slot));
        Assert.Equal(slot, SaveManager.Binded);
        Assert.Equal("Tester", SaveManager.Current.GetString("PlayerName", ""));
        Assert.Equal(42, SaveManager.Current.GetInt("Sapphire", 0));
        Assert.True(SaveManager.Current.GetBool("DestinySwitch_PrologueClear", false));
        Assert.Equal(12.5f, SaveManager.CurrentRun.GetFloat("Player0HP", 0f));
        // This value is beyond int's range, so it checks that SetLong and GetLong keep all 64
        // bits.
        Assert.Equal(76561198000000001L, SaveManager.CurrentRun.GetLong("Player0SteamID", 0));
        Assert.Empty(errors);
    }

    [Fact]
    public void SaveRequestedDuringASaveIsWrittenAfterIt()
    {
        SaveManager.CreateNew(slot);
        SaveManager.CreateNewTMP(slot);
        SaveManager.Current.SetInt("Sapphire", 1);
        SaveManager.Save();
        // This second Save is requested while the first is still writing. Both saves still begin
        // and end, and the file ends up holding the later value, 2.
        SaveManager.Current.SetInt("Sapphire", 2);
        SaveManager.Save();

        TickUntilSaved(2);

        Assert.Equal(2, begun);
        Assert.Equal(2, ended);
        // A separate SaveData reads the profile straight from disk, independent of SaveManager's
        // state.
        var loaded = new SaveData(true, ".sav");
        Assert.True(loaded.Load(slot));
        Assert.Equal(2, loaded.GetInt("Sapphire", 0));
        Assert.Empty(errors);
    }

    // The run keeps one backup: the one the save has just made, though a dev command's backup (SAVEBACKUP,
    // "_DEVCOMMAND" after its time stamp) made before it sorts after it by name.
    [Fact]
    public void RunKeepsItsNewestBackupWhateverTheNamesOfTheOlderOnes()
    {
        SaveManager.CreateNew(slot);
        SaveManager.CreateNewTMP(slot);
        SaveManager.Save(true, true);
        TickUntilSaved(1);
        string devBackup = PathOf(slot + "TMPbackup_99991231_235959_DEVCOMMAND.sav");
        File.Copy(PathOf(slot + "TMP.sav"), devBackup);
        // With its write time set a minute back, the copy is older than the backup the next save
        // makes, even though its name sorts after it.
        File.SetLastWriteTime(devBackup, DateTime.Now.AddMinutes(-1));

        SaveManager.CurrentRun.SetInt("Seed", 7);
        SaveManager.Save(true, true);
        TickUntilSaved(2);

        // Exactly one run backup remains, and it holds the Seed of 7 that was set before the
        // second save.
        string kept = Assert.Single(Directory.GetFiles(SaveData.CommonPath, slot + "TMPbackup_*.sav"));
        Assert.NotEqual(devBackup, kept);
        var backup = new SaveData(true, ".sav");
        Assert.True(backup.Load(Path.GetFileNameWithoutExtension(kept)));
        Assert.Equal(7, backup.GetInt("Seed", 0));
        Assert.Empty(errors);
    }

    [Fact]
    public void TamperedSaveFailsItsChecksumAndLoadsNothing()
    {
        SaveManager.CreateNew(slot);
        SaveManager.CreateNewTMP(slot);
        SaveManager.Current.SetInt("Sapphire", 42);
        SaveManager.Save();
        TickUntilSaved(1);

        string file = PathOf(slot + ".sav");
        string text = File.ReadAllText(file);
        // Values are written as element text, so ">42<" finds the stored Sapphire. Changing it by
        // hand makes Load reject the file.
        Assert.Contains(">42<", text);
        File.WriteAllText(file, text.Replace(">42<", ">9999<"));

        Assert.False(SaveManager.Load(slot));
        // After the failed load, Current holds nothing from the file, and exactly one error is
        // logged.
        Assert.Equal(0, SaveManager.Current.GetInt("Sapphire", 0));
        Assert.Single(errors);
    }

    [Fact]
    public void PlayersRunSavedMidwayLoadsBackInTheNextSession()
    {
        PlayerAvatar player = StartHost(InventoryTests.PastTheFirstTutorials);
        GridInventory inventory = player.Inventory;
        // Adding the difference sets the money to exactly 345, whatever the starting amount.
        player.AddMoney(345 - player.Money);
        // ItemMetadata takes the instance id, the entity id and the quantity. The fourth argument
        // of AddItemAtPosition is the rotation that is asserted after the reload.
        inventory.AddItemAtPosition(new ItemMetadata(41, 200, (sbyte)7), new ItemPosition(2, 1));
        inventory.AddItemAtPosition(new ItemMetadata(42, 400, (sbyte)1), new ItemPosition(3, 0), 3);
        inventory.AddItemAtPosition(new ItemMetadata(43, 300, (sbyte)1), new ItemPosition(3, 1));
        Assert.Equal(1, inventory.FindItem(3, 1).Charm.DisplayedLevel);
        player.CmdAddOrphanedStatusInstance("INVENTORY_SLOT/1");
        inventory.AddItemAtPosition(new ItemMetadata(44, 400, (sbyte)1), new ItemPosition(0, 4));

        // what the dungeon does on a floor move when the run has started
        player.GetComponent<PlayerSpawner>().SaveCurrentSessionData();
        SaveManager.Save(true, true);
        TickUntilSaved(1);
        string profile = SaveManager.Binded;
        NetworkManager.singleton.StopHost();
        Tick();
        EngineLoop.Reset();
        SaveManager.Release();

        // the next session, as the title's start button loads an existing profile
        Assert.True(SaveManager.Load(profile));
        Assert.True(SaveManager.LoadTMP(profile));
        player = StartHost();
        inventory = player.Inventory;

        // All four placed items come back at their positions, with their quantity, rotation and
        // charm level, together with the money and storage.
        Assert.Equal(345, player.Money);
        Assert.Equal(25, inventory.CurrentInventoryStorage);
        Assert.Equal(4, inventory.inventoryMatrix.Count);
        Assert.Equal(44, inventory.FindItem(0, 4).InstanceID);
        Assert.Equal(41, inventory.FindItem(2, 1).InstanceID);
        Assert.Equal(7, inventory.FindItem(2, 1).Quantity);
        Assert.Equal(3, inventory.FindItem(3, 0).StoneTablet.rotation);
        Assert.Equal(1, inventory.FindItem(3, 1).Charm.DisplayedLevel);
    }

    // Only the profile is asked for, so it is written though no run file is loaded.
    [Fact]
    public void ProfileIsSavedWhileNoRunIsLoaded()
    {
        // Release unbinds any leftover run, so only the profile is bound when Save runs.
        SaveManager.Release();
        SaveManager.CreateNew(slot);
        SaveManager.Current.SetInt("Sapphire", 3);
        SaveManager.Save();

        TickUntilSaved(1);

        Assert.Equal(1, ended);
        var loaded = new SaveData(true, ".sav");
        Assert.True(loaded.Load(slot));
        Assert.Equal(3, loaded.GetInt("Sapphire", 0));
        Assert.Empty(errors);
    }
}
