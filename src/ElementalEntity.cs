/*
 * Asset data for an elemental; Name and Description are localized text looked up by keys built
 * from the id.
 */
using UnityEngine;

public class ElementalEntity : ScriptableObject
{
    public string id;

    public string Name => Loc._("Elemental_" + id + "_Name");
    public string Description => Loc._("Elemental_" + id + "_Description");

    public string scriptNameOfElementalEffect;

    [Header("Particle System")]
    public GameObject elementalPraticlePrefab;
}
