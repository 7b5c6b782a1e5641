using Mirror;
using UnityEngine;

/// <summary>
/// Short forms of UnitAvatar's calls that callers use without every argument.
/// </summary>
public partial class UnitAvatar : CombatBehaviour, IRandomID
{
    /// <summary>
    /// The side the unit looks to: 1 for right, -1 for left (straight up or down counts as right).
    /// </summary>
    public float CurrentLookingDirX => Mathf.Sign(CurrentLookingPosition.x - transform.position.x);

    /// <summary>
    /// A stun of the default length, one second (the length stunTimer is made with).
    /// </summary>
    [Server]
    public bool StartStun()
    {
        return StartStun(1f);
    }

    public long GetHostileFactionLayers()
    {
        return GetHostileFactionLayers(EDamageFromType.None);
    }

    public long CalculateHostileFactionLayers(string faction)
    {
        return CalculateHostileFactionLayers(faction, EDamageFromType.None);
    }

    /// <summary>
    /// Moves the unit as a teleport, so it is placed without travelling the distance.
    /// </summary>
    public void ReqSetPosition(Vector3 position)
    {
        ReqSetPosition(position, true);
    }

    /// <summary>
    /// Stops running at once, dropping the run speed as a forced stop does.
    /// </summary>
    public void StopRun()
    {
        StopRun(true);
    }

    [Client]
    public void ShowDamageParticle(Vector2 position, string msg)
    {
        ShowDamageParticle(position, msg, damageParticleColor);
    }

    /// <summary>
    /// Death with no damage source (for example a player giving up): the killer rewards are
    /// skipped, but OnDie and the death presentation run as for any lethal hit.
    /// </summary>
    [Server]
    public void Die()
    {
        Die(5, null);
    }

    /// <summary>
    /// The context argument only tells the sender's situation; listeners receive the message and
    /// parameter.
    /// </summary>
    public void SendUniversalBattleCallback(string message, int param, object context)
    {
        SendUniversalBattleCallback(message, param);
    }

    /// <summary>
    /// With applyModifiers false the stat is the plain sum of own and bonus values, before amp
    /// and elemental conversion.
    /// </summary>
    public int GetCustomStat(ECustomStat id, bool applyModifiers)
    {
        if (applyModifiers)
        {
            return GetCustomStat(id);
        }

        if (enumToString.ContainsKey(id) == false)
            enumToString[id] = (id.ToString().ToUpperInvariant());

        return GetCustomBaseStatUnsafe(enumToString[id]);
    }
}
