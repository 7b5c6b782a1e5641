/*
 * Applies a potion's list of status changes to the drinker and reports them to that drinker's
 * client. On drink, the server creates one status instance per StatusGroup and attaches each to
 * the avatar as an orphaned status. If the avatar has a client connection, a TargetRpc goes to
 * that client only. The client rebuilds the same instances from the stats array and uses them to
 * format a game-log line and a floating text popup. The class also plays the drink sound and
 * effect and builds the tooltip text, with one colored line per stat.
 */
using FMODUnity;
using Mirror;
using System.Text;
using UnityEngine;

public class PotionEffect_StatusInstance : PotionEffect
{
    [System.Serializable]
    public class StatusGroup
    {
        /// <summary>
        /// The sign of value decides the wording: in TargetShowEffect a value above zero picks
        /// changeString_Up, and zero or below picks changeString_Down.
        /// </summary>
        public string statusID = "AP";
        public int value;
    }

    [Header("Stats")]
    public StatusGroup[] stats = new StatusGroup[0];

    public LocalizedString statLogString;
    public LocalizedString statLogEndString;
    public LocalizedString changeString_Up;
    public LocalizedString changeString_Down;

    // 포션 먹은 유저에게만 Indicator Spawn

    public GameObject effectFxPrefab;
    public EventReference effectSoundEvent;

    public override void CreateEffect_OnDrink(UnitAvatar avatar)
    {
        base.CreateEffect_OnDrink(avatar);

        SetStatusEffect(avatar);
    }

    public virtual void SetStatusEffect(UnitAvatar avatar)
    {
        // The array is filled in the same order as stats, one entry per StatusGroup, so an empty
        // stats array adds nothing.
        StatusInstance[] instances = new StatusInstance[stats.Length];
        for (int i = 0; i < instances.Length; i++)
        {
            instances[i] = StatusDatabase.CreateStatusEntity(stats[i].statusID, stats[i].value);
            avatar.AddOrphanedStatusInstance(instances[i]);
        }

        // connectionToClient is null when the avatar has no owning client. In that case the
        // statuses are still added, but no log or popup is sent.
        if (avatar.connectionToClient != null)
            TargetShowEffect(avatar.connectionToClient, avatar.transform.position);
    }

    /// <summary>
    /// The server's instances are not sent with the call. The client recreates them from its own
    /// stats array, so both sides need the same serialized data for the text to match.
    /// </summary>
    [TargetRpc]
    public void TargetShowEffect(NetworkConnectionToClient conn, Vector2 pos)
    {
        StatusInstance[] instances = new StatusInstance[stats.Length];

        StringBuilder builder = new StringBuilder();

        StringBuilder logBuilder = new StringBuilder();
        for (int i = 0; i < instances.Length; i++)
        {
            // A separator goes before every entry except the first, so three stats produce "A, B,
            // C" in both the log and the popup text.
            if (i != 0)
            {
                builder.Append(", ");
                logBuilder.Append(", ");
            }

            instances[i] = StatusDatabase.CreateStatusEntity(stats[i].statusID, stats[i].value);

            // statLogString is filled with the STAT, VALUE and CHANGE keywords in the order
            // GetBuildKeywords lays them out.
            builder.Append(Loc.Convert(statLogString.ToString()
                            , GetBuildKeywords(instances[i].ToNameString(false, false)
                                                , instances[i].ToValueString()
                                                , stats[i].value > 0 ?
                                                changeString_Up.ToString()
                                                : changeString_Down.ToString()
                                            )
            )
            );

            logBuilder.Append(instances[i].ToSimpleString(true));
        }

        // The closing text is appended once, after all entries.
        builder.Append(statLogEndString.ToString());

        GameLogWriter.Instance.WriteLog(builder.ToString().Trim(), Color.white);
        // The random offset within a unit circle keeps popups from several drinks from landing on
        // exactly the same spot.
        UIManager.Pool.Spawn<UI_DamageParticle>(pos + Random.insideUnitCircle).SetDamage(logBuilder.ToString().Trim(), Color.white);
    }

    public override void CreateDrinkVisual(Vector3 position)
    {
        base.CreateDrinkVisual(position);
        if (!effectSoundEvent.IsNull)
        {
            FMOD.Studio.EventInstance eventInstance = RuntimeManager.CreateInstance(effectSoundEvent);
            eventInstance.set3DAttributes(RuntimeUtils.To3DAttributes(position));
            eventInstance.start();
            // Releasing right after start lets FMOD free the instance once it finishes playing, so
            // no handle needs to be kept.
            eventInstance.release();
        }
        if (effectFxPrefab)
            SpriteFx.Pool.Spawn(effectFxPrefab, position, null);
    }

    public override string GetEffectString(string start, string end)
    {
        StringBuilder builder = new StringBuilder();

        // The general effect line is written only when the localized string has a non-empty key.
        if (effectString != null && effectString.key.Length > 0)
            builder.AppendLine($"{start}{effectString}{end}");

        for (int i = 0; i < stats.Length; i++)
        {
            int i1 = i;

            StatusInstance instance = StatusDatabase.CreateStatusEntity(stats[i1].statusID, stats[i1].value);

            // Zero counts as positive here, which differs from the strictly-greater-than-zero test
            // used for the up or down wording.
            Color colorToApply = instance.Value >= 0 ?
                GetPositiveColor() : GetNegativeColor();

            builder.Append(start);
            builder.Append(instance.ToString(true, false, true, colorToApply));
            builder.AppendLine(end);
        }

        // Trim drops the trailing newline left by the last AppendLine.
        return builder.ToString().Trim();
    }

    protected Loc.KeywordValue[] GetBuildKeywords(string name, string value, string change)
    {
        return new Loc.KeywordValue[]
        {
            new Loc.KeywordValue("STAT", name),
            new Loc.KeywordValue("VALUE", value),
            new Loc.KeywordValue("CHANGE", change),
        };
    }
}
