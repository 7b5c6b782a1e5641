/*
 * On the server, picks one of five hidden-room rewards with a System.Random seeded from RandomID
 * and network-spawns the result at or around the spawner. The "MysticPot" choice is rerolled
 * unless some player has a positive TABLET custom stat. Any exception in the selection or spawning
 * is logged instead of propagating out of OnStartServer.
 */
using System;
using Mirror;
using UnityEngine;

public class HiddenRoomRewardSpawner : NetworkBehaviour, IRandomID
{
    public int RandomID { get; private set; }
    private void OnDrawGizmos()
    {
        Gizmos.DrawWireCube(transform.position, new Vector3(4, 3));
    }

    public override void OnStartServer()
    {
        base.OnStartServer();

        try
        {
            var rand = new System.Random(RandomID);
            int choice;
            bool choiceValidation;

            do
            {
                // Next(0, 5) yields 0 to 4; 0 takes the default EXP chest, and only 4 can be
                // rejected, so the loop ends on the first draw other than an invalid 4.
                choice = rand.Next(0, 5);
                choiceValidation = true;
                try
                {
                    if (choice == 4)
                    {
                        bool isTabletExist = false;
                        foreach (var player in PlayerSpawner.MultiplayerList)
                        {
                            if (player)
                            {
                                // One player with a positive TABLET stat is enough; null entries
                                // are skipped.
                                isTabletExist = isTabletExist || player.PlayerAvatar.GetCustomStat(ECustomStat.TABLET) > 0;
                            }
                        }
                        if (!isTabletExist)
                        {
                            choiceValidation = false;
                        }
                    }
                }
                catch (Exception e)
                {
                    // If the tablet check itself throws, the drawn choice is accepted.
                    choiceValidation = true;
                }
            } while (!choiceValidation);

            switch (choice)
            {
                case 1:
                    int count = 2;

                    // Spawns two breakables, or three when the multiplayer list has three or more
                    // entries.
                    if (PlayerSpawner.MultiplayerList.Count >= 3)
                    {
                        count += 1;
                    }
                    
                    for (int i = 0; i < count; i++)
                    {
                        // Positions come from a dice-style layout scaled by 2.5, plus a jitter of
                        // up to 0.125 per axis from UnityEngine.Random, which is not seeded from
                        // RandomID.
                        var pos = transform.position + (Vector3)BratavexUtility.GetDiceAlignedPoint(count, i) * 2.5f;
                        pos.x += UnityEngine.Random.Range(-0.125f, 0.125f);
                        pos.y += UnityEngine.Random.Range(-0.125f, 0.125f);
                        // Draws the breakable from rand, so the picks also advance the generator
                        // that SpawnProp uses for child ids.
                        var selected = PropDatabase.GetRandomMPBreakable(rand);
                        SpawnProp(selected.propPrefab, pos, rand);
                    }

                    break;
                case 2:
                    var moneyChestEntry = PropDatabase.FindPropById("MoneyChestForHidden");
                    if (moneyChestEntry)
                    {
                        SpawnProp(moneyChestEntry.propPrefab, transform.position, rand);
                    }

                    break;
                case 3:
                    var diceSpawnerEntry = PropDatabase.FindPropById("DiceSpawner");
                    if (diceSpawnerEntry)
                    {
                        SpawnProp(diceSpawnerEntry.propPrefab, transform.position, rand);
                    }

                    break;
                case 4:
                    var mysticPotEntry = PropDatabase.FindPropById("MysticPot");
                    if (mysticPotEntry)
                    {
                        SpawnProp(mysticPotEntry.propPrefab, transform.position, rand);
                    }

                    break;
                default:
                    var expChest = PropDatabase.FindPropById("EXPChest");
                    if (expChest)
                    {
                        SpawnProp(expChest.propPrefab, transform.position, rand);
                    }
                    
                    break;
            }
        }
        catch (Exception e)
        {
            Debug.LogError(e);
            Debug.LogException(e);
        }
    }

    public void SetRandomID(int id)
    {
        RandomID = id;
    }

    /// <summary>
    /// Each IRandomID component on the spawned prop is seeded from the shared generator before
    /// NetworkServer.Spawn.
    /// </summary>
    private void SpawnProp(GameObject prefab, Vector3 pos, System.Random rand)
    {
        var spawned = Instantiate(prefab, pos, Quaternion.identity);
        foreach (var component in spawned.GetComponents<IRandomID>())
        {
            component.SetRandomID(rand.Next());
        }

        NetworkServer.Spawn(spawned);
    }
}
