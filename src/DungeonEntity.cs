/*
 * Asset describing a dungeon: default faction relation, localized name, a player zero position and
 * its stage definitions.
 */
using System.Collections.Generic;
using UnityEngine;

public class DungeonEntity : ScriptableObject
{
    public FactionRelationEntity defaultRelation;
    public LocalizedString aName = new LocalizedString("Dungeon_AAA_Name");
    public float playerZeroPosition = -250f;
    public List<StageEntity> stageDefinitions = new List<StageEntity>();
}
