using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Askard in chapter 2. It picks one of its patterns (tentacles, homing bullets, lasers, stomps,
/// darkness) whenever it is idle, each drawn once per shuffled round. At half HP it changes to its
/// second phase, whose patterns come with glitched copies; its dramatic death plays the dying
/// animation before it falls for good.
/// </summary>
public class UnitAI_Askard_Chapter2 : UnitAI_BossBasic
{
    private enum EPattern
    {
        TentaclePoint,
        TentacleLine,
        TentacleFill,
        TentacleWave,
        TentacleGlitch,
        HomingBullet,
        Laser,
        Stomp,
        Darkness,
        SimpleBullet,
    }

    [Header("Speech")]
    public LocalizedString[] enterSpeech = new LocalizedString[0];
    public LocalizedString phaseChangeSpeech = new LocalizedString("");
    public LocalizedString dieSpeech = new LocalizedString("");

    [Header("Pattern")]
    public Timer patternTimer = new Timer(1.5f);
    public float hardPatternSpeed = 1.2f;

    /// <summary>
    /// The second phase starts once HP falls to this share.
    /// </summary>
    [Header("Phase")]
    public float phaseChangeHpRatio = 0.5f;
    /// <summary>
    /// Ends the phase change if the phase-up animation never reports its end.
    /// </summary>
    public float phaseChangeTimeout = 6f;

    [Header("Dramatic Die")]
    public float dyingTime = 3f;
    public float dieEndDelay = 1.5f;

    private Unit_Askard_Chapter2 askard;
    private readonly List<EPattern> patternList = new List<EPattern>();
    private EPattern? previousPattern;
    private bool phaseChangeStarted;
    private Coroutine phaseChangeCoroutine;
    private Coroutine dramaticDieCoroutine;

    protected override void Awake()
    {
        base.Awake();
        askard = GetComponent<Unit_Askard_Chapter2>();
    }

    public override void ActivateDramaticDie(BossEnvironment environment, System.Action beginDramaticDie, System.Action endDramaticDie)
    {
        base.ActivateDramaticDie(environment, beginDramaticDie, endDramaticDie);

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
                askard.darknessTeleportPoint = child.position;
            }
        }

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
            askard.SetTentacleLine(lines.ToArray());
        }

        askard.SetTentacleRemainArea(environment.BossZoneBottomLeft, environment.BossZoneTopRight);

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
            yield return new WaitForSeconds(0.33f);

            while (IsSpeaking())
            {
                yield return null;
            }
        }

        StartBattlePhase();
        yield return new WaitForSeconds(1f);
    }

    public override void SkipEnterAction(UnitAvatar challenger)
    {
        base.SkipEnterAction(challenger);
        StartBattlePhase();
    }

    private void StartBattlePhase()
    {
        if (askard.isBattlePhase)
        {
            return;
        }

        askard.isBattlePhase = true;
        askard.BeginBattlePhase();
    }

    protected override void OnAIUpdate_FoundEnemy()
    {
        base.OnAIUpdate_FoundEnemy();

        if (IsDramaticDying || IsPhaseChanging)
        {
            return;
        }

        // The second phase comes once, when HP first falls to the threshold.
        if (!phaseChangeStarted && askard.currentPhase == 0 && Avatar.HpRatio <= phaseChangeHpRatio)
        {
            phaseChangeStarted = true;
            phaseChangeCoroutine = StartCoroutine(PhaseChangeCoroutine());
            return;
        }

        if (askard.CurrentAction != Unit_Askard.EAction.None || askard.IsMoving)
        {
            return;
        }

        float speed = hardPatternActivated ? hardPatternSpeed : 1f;
        if (!patternTimer.Update(Time.deltaTime * speed))
        {
            return;
        }

        StartNextPattern();
    }

    private void StartNextPattern()
    {
        if (patternList.Count == 0)
        {
            RefillPatternList();
        }

        if (patternList.Count == 0)
        {
            return;
        }

        EPattern pattern = patternList[0];
        patternList.RemoveAt(0);
        previousPattern = pattern;

        Transform target = CurrentTarget ? CurrentTarget.transform : null;
        Vector3 center = askard.centerPoint;
        bool glitch = askard.currentPhase >= 1;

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
            case EPattern.TentacleGlitch:
                askard.StartTentacle_Glitch(target, center);
                break;
            case EPattern.HomingBullet:
                askard.StartHomingBullet(target, center, glitch);
                break;
            case EPattern.Laser:
                askard.StartLaser(target, glitch);
                break;
            case EPattern.Stomp:
                askard.StartStomp(target, center, glitch);
                break;
            case EPattern.Darkness:
                askard.StartDarkness(target);
                break;
            case EPattern.SimpleBullet:
                askard.StartSimpleBullet();
                break;
        }
    }

    /// <summary>
    /// A shuffled round of the patterns the boss can play now; the round does not open with the
    /// pattern that just ran.
    /// </summary>
    private void RefillPatternList()
    {
        patternList.Add(EPattern.TentaclePoint);
        patternList.Add(EPattern.TentacleLine);
        patternList.Add(EPattern.TentacleFill);
        patternList.Add(EPattern.TentacleWave);
        patternList.Add(EPattern.HomingBullet);
        patternList.Add(EPattern.Stomp);
        patternList.Add(EPattern.SimpleBullet);

        // The laser needs a point to fire from, and its glitched form two more for the copies.
        int neededLaserPoints = askard.currentPhase >= 1 ? 3 : 1;
        if (askard.laserPoints.Count >= neededLaserPoints)
        {
            patternList.Add(EPattern.Laser);
        }

        if (askard.currentPhase >= 1)
        {
            patternList.Add(EPattern.Darkness);

            if (!askard.HasGlitchTentacle)
            {
                patternList.Add(EPattern.TentacleGlitch);
            }
        }

        int tryCount = 0;
        do
        {
            patternList.Shuffle();
            tryCount++;
        }
        while (previousPattern.HasValue && patternList[0] == previousPattern.Value && tryCount < 10);
    }

    private IEnumerator PhaseChangeCoroutine()
    {
        BeginPhaseChange();
        askard.CancelCurrentAction();

        if (phaseChangeSpeech != null && !string.IsNullOrEmpty(phaseChangeSpeech.key))
        {
            CreateSpeechBubble(phaseChangeSpeech.key, false, 2.5f);
        }

        // It summons its staff, then the phase-up animation reports its end.
        bool phaseUpEnded = false;
        askard.SummonStaff();
        askard.StartPhaseUp(() => phaseUpEnded = true);
        askard.CreatePhaseChangeFx();

        float elapsed = 0f;
        while (!phaseUpEnded && elapsed < phaseChangeTimeout)
        {
            elapsed += Time.deltaTime;
            yield return null;
        }

        if (!phaseUpEnded)
        {
            askard.PhaseUpEnd();
        }

        FinishPhaseChange();
        phaseChangeCoroutine = null;
    }

    private void FinishPhaseChange()
    {
        if (askard.currentPhase == 0)
        {
            askard.PhaseUp();
        }

        // The new phase starts with a fresh round that includes its own patterns.
        patternList.Clear();
        patternTimer.SetTimer(0f);
        EndPhaseChange();
    }

    public override void SkipPhaseChange()
    {
        base.SkipPhaseChange();

        if (phaseChangeCoroutine != null)
        {
            StopCoroutine(phaseChangeCoroutine);
            phaseChangeCoroutine = null;
        }

        askard.PhaseUpEnd();
        askard.ForceChangePhase2Animation();
        FinishPhaseChange();
    }

    public override void CancelAction()
    {
        base.CancelAction();
        patternTimer.SetTimer(0f);
    }

    protected override void OnDeadlyState(DamageInstance damage)
    {
        base.OnDeadlyState(damage);

        if (dieSpeech != null && !string.IsNullOrEmpty(dieSpeech.key))
        {
            CreateSpeechBubble(dieSpeech.key, false, 2.5f);
        }
    }

    protected override void BeginDramaticDie()
    {
        base.BeginDramaticDie();

        askard.CancelCurrentAction();
        askard.StartDead();
        dramaticDieCoroutine = StartCoroutine(DramaticDieCoroutine());
    }

    private IEnumerator DramaticDieCoroutine()
    {
        yield return new WaitForSeconds(dyingTime);

        askard.DeadLoopEnd();

        yield return new WaitForSeconds(dieEndDelay);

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

        askard.DeadLoopEnd();
        askard.SkipDramaticDieAnimation();

        base.SkipDramaticDie();
    }
}
