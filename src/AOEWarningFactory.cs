/*
 * Builds the ground attack warnings out of the UI pool. Each CreateAoe_* call spawns the matching
 * warning component at one point, then pushes colour, endpoints, size and timing into it, and
 * returns it so the caller can keep adjusting it. Every path except the procedural one reads
 * UIManager.Pool directly, so the pool must exist and hold that warning type. The procedural
 * warning is built by hand when the pool has no entry for it. That object is marked standalone and
 * runs its own spawn hook, so it starts out like a pooled one.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Makes the attack warnings on the ground. The static CreateAoe_* calls take a warning of the
/// right kind from the UI pool and set it up; positions and sizes are in world units (16 pixels a
/// unit on the ground UI).
/// </summary>
public class AOEWarningFactory : MonoBehaviour
{
    /// <summary>
    /// Public so that code turning world sizes into ground-UI pixels uses the same factor; for
    /// example, 1.5 units is 24 pixels.
    /// </summary>
    public const float PixelsPerUnit = 16f;

    /// <summary>
    /// Static and writable, so changing it changes every later warning that reads it, including the
    /// colourless procedural overload and the Askard laser warning.
    /// </summary>
    public static Color HostileWarningColor = new Color(1f, 0.1f, 0.1f, 0.5f);

    #region Pooled warnings

    /// <summary>
    /// Every pooled warning here comes through this call, except the arc, which calls the pool
    /// itself; the warning is placed at the given world position.
    /// </summary>
    private static T Spawn<T>(Vector3 position) where T : UI_AOEWarning
    {
        return UIManager.Pool.Spawn<T>(position);
    }

    /// <summary>
    /// Spawned at the target point. Radius and duration default to 0, and UI_AOEWarning_Circle
    /// decides what a 0 means.
    /// </summary>
    public static UI_AOEWarning CreateAoe_Circle(Vector3 from, Vector3 to, Color color, float radius = 0f, float duration = 0f)
    {
        UI_AOEWarning_Circle warning = Spawn<UI_AOEWarning_Circle>(to);
        warning.SetColor(color);
        warning.SetFromPosition(from);
        warning.SetToPosition(to);
        warning.SetRadius(radius);
        warning.SetFadeTime(duration);
        return warning;
    }

    /// <summary>
    /// Same setup order as the circle, but radius and time have no defaults.
    /// </summary>
    public static UI_AOEWarning CreateAoe_Ellipse(Vector3 from, Vector3 to, Color color, float radius, float time)
    {
        UI_AOEWarning_Ellipse warning = Spawn<UI_AOEWarning_Ellipse>(to);
        warning.SetColor(color);
        warning.SetFromPosition(from);
        warning.SetToPosition(to);
        warning.SetRadius(radius);
        warning.SetFadeTime(time);
        return warning;
    }

    public static UI_AOEWarning_Rectangle CreateAoe_Rectangle(Vector3 from, Vector3 to, Color color, Vector2 size, float time)
    {
        // Unrotated overload: it forwards with an angle of 0.
        return CreateAoe_Rectangle(from, to, 0f, color, size, time);
    }

    public static UI_AOEWarning_Rectangle CreateAoe_Rectangle(Vector3 from, Vector3 to, float angle, Color color, Vector2 size, float time)
    {
        UI_AOEWarning_Rectangle warning = Spawn<UI_AOEWarning_Rectangle>(to);
        warning.SetColor(color);
        warning.SetFromPosition(from);
        warning.SetToPosition(to);
        // Size and angle go in together through Initialize, after both endpoints are set; the fade
        // time is set last, as for the other shapes.
        warning.Initialize(size, angle);
        warning.SetFadeTime(time);
        return warning;
    }

    public static UI_AOEWarning_RangeAttackLine CreateAoe_RangeAttackLine(Vector3 from, Vector3 to, Color color, float time)
    {
        // Unlike the area shapes, the line is spawned at its start point, and SetFromTo sets both
        // ends in one call.
        UI_AOEWarning_RangeAttackLine warning = Spawn<UI_AOEWarning_RangeAttackLine>(from);
        warning.SetColor(color);
        warning.SetFromTo(from, to);
        warning.SetFadeTime(time);
        return warning;
    }

    /// <summary>
    /// Size is (width, length) along the angle; the box grows to full length over scaleTime.
    /// </summary>
    public static UI_AOEWarning_MeleeAttackLine CreateAoe_MeleeAttackLine(Vector3 position, Vector2 size, float angle, float time, float scaleTime, Color color)
    {
        // Anchored at a single point, with no target position. Initialize takes the colour and
        // both timings, so SetColor and SetFadeTime are not called here.
        UI_AOEWarning_MeleeAttackLine warning = Spawn<UI_AOEWarning_MeleeAttackLine>(position);
        warning.SetFromPosition(position);
        warning.Initialize(size, angle, time, scaleTime, color);
        return warning;
    }

    public static UI_AOEWarning_MeleeAttackLine_Center CreateAoe_MeleeAttackLine_Center(Vector3 position, Vector2 size, float angle, float time, float scaleTime, Color color)
    {
        // Built the same way as the plain melee line; only the spawned component type differs.
        UI_AOEWarning_MeleeAttackLine_Center warning = Spawn<UI_AOEWarning_MeleeAttackLine_Center>(position);
        warning.SetFromPosition(position);
        warning.Initialize(size, angle, time, scaleTime, color);
        return warning;
    }

    public static UI_AOEWarning_MeleeAttackLine_Windmill CreateAoe_MeleeAttackLine_Windmill(Vector3 position, Vector2 size, float angle, float time, float scaleTime, Color color)
    {
        // Built the same way as the plain melee line; only the spawned component type differs.
        UI_AOEWarning_MeleeAttackLine_Windmill warning = Spawn<UI_AOEWarning_MeleeAttackLine_Windmill>(position);
        warning.SetFromPosition(position);
        warning.Initialize(size, angle, time, scaleTime, color);
        return warning;
    }

    /// <summary>
    /// Arc of the given opening (degrees) from one point towards another.
    /// </summary>
    public static UI_AOEWarning_Arc CreateAoe_Arc(Vector3 from, Vector3 to, float arcAngle, Color color, float time)
    {
        // Spawned at the origin rather than the target, and the orientation is set on the
        // transform instead of through endpoints.
        UI_AOEWarning_Arc warning = UIManager.Pool.Spawn<UI_AOEWarning_Arc>(from);
        // The Z rotation is the angle BratavexUtility.GetAngle gives for (to, from), minus 90
        // degrees; a result of 90 leaves the warning unrotated.
        warning.transform.rotation = Quaternion.Euler(0f, 0f, BratavexUtility.GetAngle(to, from) - 90f);
        warning.SetColor(color);
        warning.SetArcAngle(arcAngle);
        // Arcs take their duration through SetTime rather than SetFadeTime.
        warning.SetTime(time);
        return warning;
    }

    public static UI_AOEWarning_QTempleTile CreateAoe_QTempleTile(Vector3 position, Color color, float time)
    {
        // Only the target position is set; no start point is given for a tile.
        UI_AOEWarning_QTempleTile warning = Spawn<UI_AOEWarning_QTempleTile>(position);
        warning.SetColor(color);
        warning.SetToPosition(position);
        warning.SetFadeTime(time);
        return warning;
    }

    /// <summary>
    /// Grab range of the given diameter; it stays until its owner ends it.
    /// </summary>
    public static UI_AOEWarning_SamuraiGrab CreateAoe_SamuraiGrab(Vector3 position, float diameter, Color color, float outerCircleAlpha)
    {
        // No fade time is passed, so the warning stays until its owner ends it.
        UI_AOEWarning_SamuraiGrab warning = Spawn<UI_AOEWarning_SamuraiGrab>(position);
        warning.SetToPosition(position);
        // Initialize takes the diameter and the alpha of the outer ring along with the colour.
        warning.Initialize(diameter, color, outerCircleAlpha);
        return warning;
    }

    public static UI_AOEWarning CreateAoe_Procedural(AoeWarningShape shape, Vector3 position, int outlineThickness, float time)
    {
        // Same as the full overload, using HostileWarningColor.
        return CreateAoe_Procedural(shape, position, HostileWarningColor, outlineThickness, time);
    }

    /// <summary>
    /// Warning drawn from a shape, with an outline of the given thickness (pixels).
    /// </summary>
    public static UI_AOEWarning CreateAoe_Procedural(AoeWarningShape shape, Vector3 position, Color color, int outlineThickness, float time)
    {
        UI_AOEWarning_Procedural warning;
        // Takes the pooled path only when a pool exists and has UI_AOEWarning_Procedural
        // registered; otherwise a standalone object is built, so this call works without the
        // pooled prefab.
        if (UIManager.Pool != null && UIManager.Pool.pooledGameObjects.ContainsKey(typeof(UI_AOEWarning_Procedural)))
        {
            warning = Spawn<UI_AOEWarning_Procedural>(position);
        }
        else
        {
            warning = CreateStandaloneProcedural(position);
        }

        // Both endpoints are the same point, so the shape itself defines the whole footprint.
        warning.SetFromPosition(position);
        warning.SetToPosition(position);
        warning.Initialize(shape, color, outlineThickness, time);
        return warning;
    }

    private static UI_AOEWarning_Procedural CreateStandaloneProcedural(Vector3 position)
    {
        // With no UIManager the root is null, and the new object stays at the top of the scene
        // hierarchy instead of under the ground-world UI root.
        UIRoot root = UIManager.Instance ? UIManager.Instance.GetRootFromType(EUIObjectPoolingParent.GroundWorld) : null;

        // Built with a RectTransform so it lays out as a UI element; the false argument to
        // SetParent keeps its local layout instead of its world placement.
        GameObject go = new GameObject("UI_AOEWarning_Procedural", typeof(RectTransform));
        if (root)
        {
            go.transform.SetParent(root.transform, false);
        }

        // The child named Area carries the Image that the warning draws into, wired in below as
        // areaImage.
        GameObject area = new GameObject("Area", typeof(RectTransform));
        area.transform.SetParent(go.transform, false);
        Image image = area.AddComponent<Image>();

        UI_AOEWarning_Procedural warning = go.AddComponent<UI_AOEWarning_Procedural>();
        warning.areaImage = image;
        // IsStandalone tells the component it was not taken from the pool.
        warning.IsStandalone = true;
        warning.SetRoot(root);

        // The position is set before OnSpawn, matching the order the pooled path gives it.
        go.transform.position = position;
        warning.OnSpawn();
        return warning;
    }

    #endregion
}
