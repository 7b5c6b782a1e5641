using System.Text;
using Mirror;
using UnityEngine;

/// <summary>
/// What a potion does when drunk. Sits on the potion's prefab beside its WieldingPotion; the base
/// heals a share of the drinker's HP, subclasses add their own effect and visuals.
/// </summary>
public class PotionEffect : NetworkBehaviour
{
    [Header("Text")]
    public LocalizedString effectString = new LocalizedString("");
    public LocalizedString cantDrinkString = new LocalizedString("SystemMessage_CantDrinkPotion");

    [Header("Heal")]
    // Percent of max HP restored on drinking; 0 for potions that do not heal.
    public float healPercent = 0f;

    [Header("Visual")]
    public GameObject drinkFxPrefab;

    public bool IsHealEffectPotion => healPercent > 0f;

    /// <summary>
    /// Whether the potion may be drunk now; a potion that refuses is not wielded at all.
    /// </summary>
    public virtual bool CanDrink()
    {
        return true;
    }

    public virtual void NoticeCantDrink()
    {
        if (UIManager.Instance)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(cantDrinkString.ToString(), 2.5f);
        }
    }

    /// <summary>
    /// Runs on the server once the drink completes.
    /// </summary>
    public virtual void CreateEffect_OnDrink(UnitAvatar avatar)
    {
        if (healPercent > 0f)
        {
            avatar.HealPercent(healPercent);
        }
    }

    /// <summary>
    /// Runs on every client at the drinker's position.
    /// </summary>
    public virtual void CreateDrinkVisual(Vector3 position)
    {
        if (drinkFxPrefab)
        {
            SpriteFx.Pool.Spawn(drinkFxPrefab, position, null);
        }
    }

    /// <summary>
    /// The tooltip lines, each wrapped in start and end.
    /// </summary>
    public virtual string GetEffectString(string start, string end)
    {
        var builder = new StringBuilder();

        if (effectString != null && effectString.key.Length > 0)
        {
            builder.AppendLine($"{start}{effectString}{end}");
        }

        if (healPercent > 0f)
        {
            builder.AppendLine($"{start}<color=#{ColorUtility.ToHtmlStringRGB(GetPositiveColor())}>HP +{healPercent}%</color>{end}");
        }

        return builder.ToString().Trim();
    }

    public static Color GetPositiveColor()
    {
        return Charm_Basic.GetPositiveColor();
    }

    public static Color GetNegativeColor()
    {
        return Charm_Basic.GetNegativeColor();
    }
}
