/// <summary>
/// Raises the owner's inventory drop weight for items with the semantic category while the effect
/// is enabled. It adds semanticDropWeight on enable and subtracts the same amount on disable. The
/// displayed drop percent is that weight multiplied by the adaptiveItemDropUnitPercent constant.
/// </summary>
public class Charm_MagicianCoin : Charm_StatusInstance
{
	public LocalizedString semanticName = new LocalizedString("ItemType_Charm_Magic");

	public string semantic = "GRIMOIRE";

	public int semanticDropWeight = 2;

	public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
	{
		return new Loc.KeywordValue[2]
		{
			new Loc.KeywordValue("ITEM_TYPE", semanticName.ToString()),
			new Loc.KeywordValue("DROP_PERCENT", ((float)semanticDropWeight * KeywordDatabase.GetConstValue("adaptiveItemDropUnitPercent")).ToString())
		};
	}

	protected override void OnEnabledEffect()
	{
		base.OnEnabledEffect();
		base.NetworkAvatar.Inventory.AddItemDropBonusBySemantic(semantic, semanticDropWeight);
	}

	protected override void OnDisabledEffect()
	{
		base.OnDisabledEffect();
		base.NetworkAvatar.Inventory.AddItemDropBonusBySemantic(semantic, -semanticDropWeight);
	}
}
