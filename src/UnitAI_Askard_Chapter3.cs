/*
 * Chooses the boss's attacks while it has found an enemy. It waits until the Unit_Askard_Chapter3
 * component is idle and not moving, then ticks patternTimer, faster once the hard pattern is
 * active. When the timer fires, it takes the next pattern off patternList, refilling and shuffling
 * the list when it is empty, and starts that pattern on the component. ActivateDramaticDie loads
 * the arena's child transforms into the component. The dramatic death coroutine ends the dying
 * loop after dyingTime and finishes the death after dieEndDelay, unless SkipDramaticDie stops it
 * first. The component is fetched in Awake and must be on the same object, since later methods use
 * it without checks.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Askard in chapter 3. It picks one of its patterns (tentacles, homing bullets, lasers, stomps,
/// darkness) whenever it is idle, each drawn once per shuffled round; its dramatic death plays the
/// dying animation before it falls for good.
/// </summary>
public class UnitAI_Askard_Chapter3 : UnitAI_BossBasic
{
    private enum EPattern
    {
        TentaclePoint,
        TentacleLine,
        TentacleFill,
        TentacleWave,
        HomingBullet,
        Laser,
        Stomp,
        Darkness,
    }

    [Header("Speech")]
    public LocalizedString[] enterSpeech = new LocalizedString[0];
    public LocalizedString dieSpeech = new LocalizedString("");

    [Header("Pattern")]
    public Timer patternTimer = new Timer(1.25f);
    /// <summary>
    /// Scales the delta time fed to patternTimer once hardPatternActivated is set, so the wait
    /// between patterns shrinks by this factor.
    /// </summary>
    public float hardPatternSpeed = 1.2f;

    [Header("Dramatic Die")]
    public float dyingTime = 3f;
    public float dieEndDelay = 1.5f;

    private Unit_Askard_Chapter3 askard;
    /// <summary>
    /// The patterns left in the current round; the front entry is taken next.
    /// </summary>
    private readonly List<EPattern> patternList = new List<EPattern>();
    /// <summary>
    /// Stays null until the first pattern runs, so the first round has no rule against repeats.
    /// </summary>
    private EPattern? previousPattern;
    /// <summary>
    /// Kept so SkipDramaticDie can stop the running death sequence.
    /// </summary>
    private Coroutine dramaticDieCoroutine;

    protected override void Awake()
    {
        base.Awake();
        askard = GetComponent<Unit_Askard_Chapter3>();
    }

    public override void ActivateDramaticDie(BossEnvironment environment, System.Action beginDramaticDie, System.Action endDramaticDie)
    {
        base.ActivateDramaticDie(environment, beginDramaticDie, endDramaticDie);

        // Without an environment, the component keeps whatever points it already has.
        if (!environment)
        {
            return;
        }

        // The arena's named children give the boss its points: "LaserPoint..." for the lasers,
        // "TentacleLine..." for the sets of tentacle lines, "DarknessPoint" for the darkness; the
        // boss zone bounds where tentacles may stay.
        List<Transform> laserPoints = new List<Transform>();
        List<Transform> tentacleLines = new List<Transform>();
        foreach (Transform child in environment.transform)
        {
            // The name tests use Contains, so extra text around a keyword still matches; a name
            // matching several keywords takes the first branch.
            if (child.name.Contains("LaserPoint"))
            {
                laserPoints.Add(child);
            }
            else if (child.name.Contains("TentacleLine"))
            {
                tentacleLines.Add(child);
            }
            else if (child.name.Contains("DarknessPoint"))
            {
                // With several darkness children, the last one in child order wins.
                askard.darknessTeleportPoint = child.position;
            }
        }

        // Laser points are replaced only when at least one is found; RefillPatternList adds the
        // laser to a round only when the component has laser points.
        if (laserPoints.Count > 0)
        {
            askard.SetLaserPoints(laserPoints.ToArray());
        }

        // Each "TentacleLine..." child is one direction set whose children are the lines: the
        // vertical columns first, then the horizontal rows (the order SetTentacleLine reads).
        foreach (Transform lineSet in tentacleLines)
        {
            List<Transform> lines = new List<Transform>();
            foreach (Transform line in lineSet)
            {
                lines.Add(line);
            }
            // Called once for each line set, in child order.
            askard.SetTentacleLine(lines.ToArray());
        }

        askard.SetTentacleRemainArea(environment.BossZoneBottomLeft, environment.BossZoneTopRight);

        // A center already set to a non-zero value is kept; only the zero default is replaced by
        // the boss zone center.
        if (askard.centerPoint == Vector3.zero)
        {
            askard.centerPoint = environment.BossZoneCenter;
        }
    }

    public override IEnumerator EnterAction(UnitAvatar challenger, int bossType)
    {
        yield return new WaitForSeconds(1f);

        foreach (LocalizedString speech in enterSpeech)
        {
            CreateSpeechBubble(speech.key, false, 2.5f);
            // Each bubble is shown for at least 0.33 s, and the next one starts only after
            // IsSpeaking turns false.
            yield return new WaitForSeconds(0.33f);

            while (IsSpeaking())
            {
                yield return null;
            }
        }

        yield return new WaitForSeconds(0.5f);
    }

    protected override void OnAIUpdate_FoundEnemy()
    {
        base.OnAIUpdate_FoundEnemy();

        // A dying boss starts no new pattern, although the base update has still run.
        if (IsDramaticDying)
        {
            return;
        }

        // The timer ticks only while the boss is idle, so the wait counts from the end of the
        // previous pattern.
        if (askard.CurrentAction != Unit_Askard.EAction.None || askard.IsMoving)
        {
            return;
        }

        float speed = hardPatternActivated ? hardPatternSpeed : 1f;
        if (!patternTimer.Update(Time.deltaTime * speed))
        {
            return;
        }

        if (patternList.Count == 0)
        {
            RefillPatternList();
        }

        EPattern pattern = patternList[0];
        patternList.RemoveAt(0);
        // Recorded so the next refill avoids opening the new round with this pattern.
        previousPattern = pattern;

        // Patterns receive a null target when there is no current target.
        Transform target = CurrentTarget ? CurrentTarget.transform : null;
        // Only the homing bullet and stomp patterns use the center point.
        Vector3 center = askard.centerPoint;

        switch (pattern)
        {
            case EPattern.TentaclePoint:
                askard.StartTentacle_Point(target);
                break;
            case EPattern.TentacleLine:
                askard.StartTentacle_Line(target);
                break;
            case EPattern.TentacleFill:
                askard.StartTentacle_Fill(target);
                break;
            case EPattern.TentacleWave:
                askard.StartTentacle_Wave(target);
                break;
            case EPattern.HomingBullet:
                askard.StartHomingBullet(target, center);
                break;
            case EPattern.Laser:
                askard.StartLaser(target);
                break;
            case EPattern.Stomp:
                askard.StartStomp(target, center);
                break;
            case EPattern.Darkness:
                askard.StartDarkness(target);
                break;
        }
    }

    /// <summary>
    /// A shuffled round of every pattern (the laser only with a laser point); the round does not
    /// open with the pattern that just ran.
    /// </summary>
    private void RefillPatternList()
    {
        patternList.Add(EPattern.TentaclePoint);
        patternList.Add(EPattern.TentacleLine);
        patternList.Add(EPattern.TentacleFill);
        patternList.Add(EPattern.TentacleWave);
        patternList.Add(EPattern.HomingBullet);
        patternList.Add(EPattern.Stomp);
        patternList.Add(EPattern.Darkness);

        if (askard.laserPoints.Count > 0)
        {
            patternList.Add(EPattern.Laser);
        }

        // The list is reshuffled up to 10 times to keep the previous pattern off the front; after
        // the 10th try it is used as it stands, so a repeat can still happen.
        int tryCount = 0;
        do
        {
            patternList.Shuffle();
            tryCount++;
        }
        while (previousPattern.HasValue && patternList[0] == previousPattern.Value && tryCount < 10);
    }

    public override void CancelAction()
    {
        base.CancelAction();
        patternTimer.SetTimer(0f);
    }

    protected override void OnDeadlyState(DamageInstance damage)
    {
        base.OnDeadlyState(damage);

        // A null speech or an empty key skips the bubble.
        if (dieSpeech != null && !string.IsNullOrEmpty(dieSpeech.key))
        {
            CreateSpeechBubble(dieSpeech.key, false, 2.5f);
        }
    }

    protected override void BeginDramaticDie()
    {
        base.BeginDramaticDie();

        // The running pattern is cancelled before the dead animation starts, so no attack carries
        // on during the death.
        askard.CancelCurrentAction();
        askard.StartDead();
        dramaticDieCoroutine = StartCoroutine(DramaticDieCoroutine());
    }

    private IEnumerator DramaticDieCoroutine()
    {
        yield return new WaitForSeconds(dyingTime);

        // Ends the dying loop; the animation plays its end.
        askard.NetworkisRuningDyingAnimation = false;

        yield return new WaitForSeconds(dieEndDelay);

        // The unit dies for good first; only then is the dramatic death reported as complete.
        DieTruly();
        DramaticDieCompleted();
        dramaticDieCoroutine = null;
    }

    public override void SkipDramaticDie()
    {
        if (dramaticDieCoroutine != null)
        {
            StopCoroutine(dramaticDieCoroutine);
            dramaticDieCoroutine = null;
        }

        // The flag is reset here as well, because a skip before the first wait ends never reaches
        // the coroutine's own reset.
        askard.NetworkisRuningDyingAnimation = false;
        askard.SkipDramaticDieAnimation();

        // The base skip runs last, after this unit's animation state is cleared.
        base.SkipDramaticDie();
    }
}
