/*
 * Holds one monster spawn entry: the entity, how many, its type, a position, a delay and a money
 * drop percentage. An entry uses one point unless SetRandomPosition marks it random and supplies
 * position2.
 */
using UnityEngine;

[System.Serializable]
public class MonsterSpawnData
{
    public AvatarSpawnEntity spawnEntity;
    public int count = 1;
    public EMonsterType monsterType = EMonsterType.Normal;
    public bool isRandomPosition = false;
    public Vector2 position = Vector2.zero;
    public Vector2 position2 = Vector2.zero;
    public float delayBeforeSpawn = 0.0f;
    public float moneyDropPercent = 100;

    public MonsterSpawnData()
    {
        this.spawnEntity = null;
        this.count = 1;
        this.monsterType = EMonsterType.Normal;
        this.isRandomPosition = false;
        this.position = Vector2.zero;
        this.position2 = Vector2.zero;
        this.delayBeforeSpawn = 0.0f;
        this.moneyDropPercent = 100.0f;
    }

    /// <summary>
    /// Builds a fixed-position entry; randomness is off, position2 is zero and the money drop is
    /// 100.
    /// </summary>
    public MonsterSpawnData(AvatarSpawnEntity spawnEntity, int count, Vector2 position, float delayBeforeSpawn, EMonsterType monsterType)
    {
        this.spawnEntity = spawnEntity;
        this.count = count;
        this.position = position;
        this.delayBeforeSpawn = delayBeforeSpawn;

        this.isRandomPosition = false;
        this.position2 = Vector2.zero;
        this.monsterType = monsterType;
        this.moneyDropPercent = 100;
    }

    public void SetRandomPosition(Vector2 position2)
    {
        this.isRandomPosition = true;
        this.position2 = position2;
    }

    public MonsterSpawnData GetClone()
    {
        // MemberwiseClone copies fields shallowly, so a clone shares the spawnEntity reference but
        // can change its own count or drop percentage.
        return this.MemberwiseClone() as MonsterSpawnData;
    }
}
