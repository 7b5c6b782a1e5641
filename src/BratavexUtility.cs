using System;
using System.Globalization;
using UnityEngine;

/// <summary>
/// Shared maths and text helpers. Angles are in degrees, measured counter-clockwise from +x.
/// Vectors and colours are written as comma-separated invariant numbers ("1.5,-2"), which the
/// Parse* methods read back.
/// </summary>
public static class BratavexUtility
{
    // Every faction layer bit set, for damage that hits anyone.
    public const long EveryLayer = 0xFFFFFFFFL;

    #region Angles

    /// <summary>
    /// Angle of the vector from 'from' to 'to'.
    /// </summary>
    public static float GetAngle(Vector2 to, Vector2 from)
    {
        return GetAngle(to - from);
    }

    public static float GetAngle(Vector2 vector)
    {
        return Mathf.Atan2(vector.y, vector.x) * Mathf.Rad2Deg;
    }

    public static float GetAngleFromVector(Vector2 vector)
    {
        return GetAngle(vector);
    }

    public static Vector2 GetVector2FromAngle(float angle)
    {
        float rad = angle * Mathf.Deg2Rad;
        return new Vector2(Mathf.Cos(rad), Mathf.Sin(rad));
    }

    public static Vector3 GetVector3FromAngle(float angle)
    {
        return GetVector2FromAngle(angle);
    }

    #endregion

    #region Positions and numbers

    public static Vector2 GetAveragePosition(Vector2 a, Vector2 b)
    {
        return (a + b) * 0.5f;
    }

    /// <summary>
    /// Where the index-th of count objects sits when laid out like the pips of a die (up to 6),
    /// or in a centred grid for more, in half-unit steps around (0, 0).
    /// </summary>
    public static Vector2 GetDiceAlignedPoint(int count, int index)
    {
        const float s = 0.5f;
        switch (count)
        {
            case 1:
                return Vector2.zero;
            case 2:
                return index == 0 ? new Vector2(-s, s) : new Vector2(s, -s);
            case 3:
                return new Vector2(-s + s * Mathf.Clamp(index, 0, 2), s - s * Mathf.Clamp(index, 0, 2));
            case 4:
                return new Vector2(index % 2 == 0 ? -s : s, index < 2 ? s : -s);
            case 5:
                if (index >= 4)
                {
                    return Vector2.zero;
                }
                return new Vector2(index % 2 == 0 ? -s : s, index < 2 ? s : -s);
            case 6:
                return new Vector2(index % 2 == 0 ? -s : s, s - s * Mathf.Clamp(index / 2, 0, 2));
        }

        if (count <= 0)
        {
            return Vector2.zero;
        }
        int columns = Mathf.CeilToInt(Mathf.Sqrt(count));
        int rows = Mathf.CeilToInt(count / (float)columns);
        int column = index % columns;
        int row = index / columns;
        return new Vector2((column - (columns - 1) * 0.5f) * s, ((rows - 1) * 0.5f - row) * s);
    }

    /// <summary>
    /// 1 or -1 at random.
    /// </summary>
    public static int GetRandomSign()
    {
        return UnityEngine.Random.Range(0, 2) == 0 ? -1 : 1;
    }

    /// <summary>
    /// 1 or -1 drawn from the given seed, so peers that share it agree; seed 0 draws unseeded.
    /// </summary>
    public static int GetRandomSign(int seed)
    {
        if (seed == 0)
        {
            return GetRandomSign();
        }
        return new System.Random(seed).Next(0, 2) == 0 ? -1 : 1;
    }

    /// <summary>
    /// Where value lies between a (0) and b (1), measured along the line from a to b.
    /// </summary>
    public static float InverseLerp(Vector3 value, Vector3 a, Vector3 b)
    {
        Vector3 ab = b - a;
        float lengthSqr = Vector3.Dot(ab, ab);
        if (lengthSqr <= Mathf.Epsilon)
        {
            return 0f;
        }
        return Mathf.Clamp01(Vector3.Dot(value - a, ab) / lengthSqr);
    }

    /// <summary>
    /// Maps value from [fromMin, fromMax] onto [toMin, toMax] linearly, without clamping.
    /// </summary>
    public static float Remap(float value, float fromMin, float fromMax, float toMin, float toMax)
    {
        if (Mathf.Approximately(fromMax, fromMin))
        {
            return toMin;
        }
        return toMin + (value - fromMin) * (toMax - toMin) / (fromMax - fromMin);
    }

    #endregion

    #region Text

    public static string Vector2ToString(Vector2 v)
    {
        return FloatToString(v.x) + "," + FloatToString(v.y);
    }

    public static string Vector3ToString(Vector3 v)
    {
        return FloatToString(v.x) + "," + FloatToString(v.y) + "," + FloatToString(v.z);
    }

    public static string ColorToString(Color c)
    {
        return FloatToString(c.r) + "," + FloatToString(c.g) + "," + FloatToString(c.b) + "," + FloatToString(c.a);
    }

    /// <summary>
    /// "#RRGGBBAA" for rich-text colour tags.
    /// </summary>
    public static string ToHex(Color c)
    {
        Color32 c32 = c;
        return "#" + c32.r.ToString("X2") + c32.g.ToString("X2") + c32.b.ToString("X2") + c32.a.ToString("X2");
    }

    public static float ParseToFloat(string text)
    {
        return float.Parse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    public static Vector2 ParseToVector2(string text)
    {
        float[] n = ParseNumbers(text, 2);
        return new Vector2(n[0], n[1]);
    }

    public static Vector2Int ParseToVector2Int(string text)
    {
        float[] n = ParseNumbers(text, 2);
        return new Vector2Int(Mathf.RoundToInt(n[0]), Mathf.RoundToInt(n[1]));
    }

    public static Vector3 ParseToVector3(string text)
    {
        float[] n = ParseNumbers(text, 3);
        return new Vector3(n[0], n[1], n[2]);
    }

    /// <summary>
    /// Reads "r,g,b[,a]" (0..1) or a "#RRGGBB[AA]" hex colour.
    /// </summary>
    public static Color ParseToColor(string text)
    {
        string t = text.Trim();
        if (t.StartsWith("#") && ColorUtility.TryParseHtmlString(t, out Color html))
        {
            return html;
        }
        float[] n = ParseNumbers(t, 3);
        return new Color(n[0], n[1], n[2], n.Length > 3 ? n[3] : 1f);
    }

    /// <summary>
    /// "1.2.3" gives 10203: each part after the first takes two decimal digits.
    /// </summary>
    public static int ParseVersionToInt(string version)
    {
        string[] parts = version.Trim().Split('.');
        int result = 0;
        for (int i = 0; i < parts.Length; i++)
        {
            int part = int.Parse(parts[i], CultureInfo.InvariantCulture);
            result = i == 0 ? part : result * 100 + Mathf.Clamp(part, 0, 99);
        }
        return result;
    }

    static string FloatToString(float f)
    {
        return f.ToString("R", CultureInfo.InvariantCulture);
    }

    // Reads at least 'minimum' comma-separated numbers; brackets and spaces are ignored.
    static float[] ParseNumbers(string text, int minimum)
    {
        string[] parts = text.Trim().Trim('(', ')', '[', ']').Split(',');
        if (parts.Length < minimum)
        {
            throw new FormatException("Expected " + minimum + " comma-separated numbers: " + text);
        }
        float[] result = new float[parts.Length];
        for (int i = 0; i < parts.Length; i++)
        {
            result[i] = float.Parse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
        }
        return result;
    }

    #endregion

    /// <summary>
    /// Steam sets SteamDeck=1 in the environment of games it starts on a Steam Deck.
    /// </summary>
    public static bool IsRunningOnSteamDeck()
    {
        return Environment.GetEnvironmentVariable("SteamDeck") == "1";
    }
}
