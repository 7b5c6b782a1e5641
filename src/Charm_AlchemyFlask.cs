/*
 * Applies buffPrefab to the owner each time a potion is drunk on the server, with its amount taken
 * from amplifyValuesByLevel at the current level. The handler is attached to the avatar's
 * ItemController between enable and disable.
 */
using UnityEngine;

public class Charm_AlchemyFlask : Charm_StatusInstance
{
    public CharacterBuff buffPrefab;
    public int[] amplifyValuesByLevel = new[] {  5, 10, 15 };
    
    public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
    {
        string valueString;
        
        if (!showAllLevel)
            valueString = amplifyValuesByLevel.SafeRandomAccess(LevelToIdx(level)).ToString();
        else
            valueString = $"{amplifyValuesByLevel.SafeRandomAccess(0)}→{amplifyValuesByLevel.SafeRandomAccess(maxLevel)}";
        
        return new Loc.KeywordValue[] {
            new(Loc.Key.TIME, buffPrefab.defaultDuration.ToString("0.#")),
            new(Loc.Key.ADD, valueString, GetPositiveColor(virtualLevelOffset)),
        };
    }
    
    protected override void OnEnabledEffect()
    {
        base.OnEnabledEffect();
        
        NetworkAvatar.GetComponent<ItemController>().OnDrinkPotionServerside += HandleDrinkPotion;
    }
    
    protected override void OnDisabledEffect()
    {
        base.OnDisabledEffect();
        
        NetworkAvatar.GetComponent<ItemController>().OnDrinkPotionServerside -= HandleDrinkPotion;
    }
    
    private void HandleDrinkPotion(WieldingPotion potion)
    {
        // With no buffPrefab assigned, drinking a potion does nothing here.
        if (buffPrefab)
        {
            var amount = amplifyValuesByLevel.SafeRandomAccess(CurrentLevelToIdx());
            NetworkAvatar.ApplyBuff(buffPrefab, amount);
        }
    }
}
