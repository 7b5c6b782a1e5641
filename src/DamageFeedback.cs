using UnityEngine;

/// <summary>
/// One floating text of a hit (a number, BLOCK, EVADE, GUARD…). ApplyDamage collects them and
/// sends them all in one RpcShowAllDamageParticles. Kept small for the wire: the colour as four
/// bytes, the message type as a byte, the font size as a signed byte.
/// </summary>
public class DamageFeedback
{
    /// <summary>The message kinds, in the order RpcShowAllDamageParticles switches on.</summary>
    public enum EMsgType : byte
    {
        Normal = 0,
        Critical = 1,
        Execution = 2,
        Block = 3,
        Evade = 4,
        Guard = 5,
        GuardBreak = 6,
        ArmorBreak = 7,
        PerfectGuard = 8,
    }

    public Vector2 position;
    public byte msgType;
    public int damageValue;
    public byte a;
    public byte r;
    public byte g;
    public byte b;
    public sbyte fontSize;
    // Shown only to the players involved (victim, attacker or their leaders) unless the
    // PartyMemberDamage option is on.
    public bool isPrivate;
    public UnitAvatar self;
    public UnitAvatar attacker;

    public DamageFeedback()
    {
    }

    public DamageFeedback(Vector3 position, EMsgType msgType, int damageValue, Color color, int fontSize, bool isPrivate, UnitAvatar self, UnitAvatar attacker)
    {
        this.position = position;
        this.msgType = (byte)msgType;
        this.damageValue = damageValue;

        Color32 color32 = color;
        a = color32.a;
        r = color32.r;
        g = color32.g;
        b = color32.b;

        this.fontSize = (sbyte)Mathf.Clamp(fontSize, sbyte.MinValue, sbyte.MaxValue);
        this.isPrivate = isPrivate;
        this.self = self;
        this.attacker = attacker;
    }
}
