/*
 * Drives a boss that cannot be attacked (it is killed at once and its network hp is zeroed) and,
 * while it has an enemy, keeps three timed loops running each AI update. A missile timer fires
 * volleys through the golem unit. A shuffled bag of hand and head patterns starts the next pattern
 * whenever both the head and the hands are idle. A queued error message is shown after a short
 * delay. The hand area set in Awake, or later by SetArea, bounds where the hand attacks and the
 * line volleys go. Speech bubbles are requested on the server and built on every client through an
 * RPC.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public class UnitAI_ArmadilloGolem : UnitAI_NewBasic
{
    /// <summary>
    /// Delay between hand and head patterns; it only ticks while both the head and the hands are
    /// idle.
    /// </summary>
    private Timer handPatternTimer = new Timer(2.12f);

    /// <summary>
    /// Speeds the missile timer up by 1.2x, adds Subshot to the laser pattern, and allows the two
    /// environment volley types.
    /// </summary>
    public bool hardPatternActivated;

    /// <summary>
    /// Seconds between missile volleys at normal speed; at 1.2x speed the 5 s timer elapses after
    /// about 4.17 s.
    /// </summary>
    public Timer missileTimer = new Timer(5);
    public float missileWarning = 1.5f;
    /// <summary>
    /// Distance between neighbouring missiles along a volley line.
    /// </summary>
    public float missileGap = 1;
    /// <summary>
    /// Extra delay added for each further missile in a line, so the line lands one missile after
    /// another.
    /// </summary>
    public float missileFireInterval = 0.3f;
    /// <summary>
    /// Radius of the random scatter applied to each missile's landing point.
    /// </summary>
    public float missileError = 0.3f;

    /// <summary>
    /// Source of the boss-zone bounds; when it is unset, only the basic line volley is used.
    /// </summary>
    public BossEnvironment_MadArmadillo armadilloEnvironment;

    /// <summary>
    /// Set on the update that plays the start sound and cleared on the next update, after the
    /// volley is launched.
    /// </summary>
    private bool missileLaunch = false;

    [Header("ArmadilloGolem")]
    public UI_SpeechBubble_NonPool speechBubblePrefab;
    public LocalizedString[] errorMessages;
    public LocalizedString errorMessage_DramaticDying;

    Unit_ArmadilloGolem golem;

    protected override void Awake()
    {
        base.Awake();
        // Default hand area is 16 wide, centred on the boss, from 10 units below it up to 1 unit
        // below it.
        handAreaBottomLeft = transform.position + new Vector3(-8, -10f);
        handAreaTopRight = transform.position + new Vector3(8, -1f);

        RestockPatterns();

        // none attackable
        Avatar.ForceDie();
        golem = GetComponent<Unit_ArmadilloGolem>();
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
        Avatar.Networkhp = 0;
    }

    Vector2 handAreaTopRight;
    Vector2 handAreaBottomLeft;

    protected override void OnAIUpdate_FoundEnemy()
    {
        base.OnAIUpdate_FoundEnemy();
        if (readySayErrorMessage)
        {
            if (sayErrorMessageTimer.Update(Time.deltaTime))
            {
                CreateInstantSpeechBubble(errorMessages[errorMessageIndex].key, showName: false, time: 2.5f);
                errorMessageIndex++;
                readySayErrorMessage = false;
            }
        }

        if (missileLaunch == false)
        {
            float missileTimerMoveSpeed = 1;
            if (hardPatternActivated)
            {
                missileTimerMoveSpeed = 1.2f;
            }
            // Scales the tick rather than the duration, so hard mode refills the timer 1.2 times
            // as fast.
            if (missileTimer.Update(Time.deltaTime * missileTimerMoveSpeed))
            {
                missileLaunch = true;
                // Random.Range with ints excludes the upper bound, so the direction is 0 or 1.
                golem.SetMissileZoneDir(Random.Range(0, 2));
                golem.PlayMissileStartSound();
            }
        }
        else
        {
            int type = 0;
            if (hardPatternActivated)
            {
                if (armadilloEnvironment)
                {
                    // Picks type 0, 1 or 2 with equal odds.
                    type = Random.Range(0, 3);
                }
            }

            if (type == 0)
            {
                Vector2 targetPos = CurrentTarget.transform.position;
                // Aim point 5 units above the hand area and 2 to 6 units to one side of the
                // target; the side is the product of two signs, so a target right of centre and
                // above centre gives +1, and right of centre but below centre gives -1.
                Vector2 randomRandPos = new Vector2(targetPos.x + Random.Range(2f, 6f) * (targetPos.x > (handAreaBottomLeft.x + handAreaTopRight.x) / 2 ? 1 : -1) * (targetPos.y > (handAreaBottomLeft.y + handAreaTopRight.y) / 2f ? 1 : -1), handAreaTopRight.y + 5);
                Vector2 dir = (targetPos - randomRandPos).normalized;
                Vector2 basePos = targetPos;
                // Walks back from the target, against the aim direction, until the line leaves the
                // hand area through its top (2 below the top edge) or its sides, so the line
                // starts at the area's edge and passes through the target.
                while (basePos.y < handAreaTopRight.y - 2 && (basePos.x >= handAreaBottomLeft.x && basePos.x <= handAreaTopRight.x))
                {
                    basePos += -dir * missileGap;
                }

                int count = 0;
                // At most 20 units of line, which is 20 missiles with a gap of 1, cut short once a
                // point drops to the area's bottom edge.
                for (float a = 0; a < 20; a += missileGap)
                {
                    Vector2 pos = basePos + dir * a;

                    // Missile n lands at missileWarning + missileFireInterval * n; with the
                    // defaults the third missile (n = 2) gets t = 2.1, a start delay of 0.6 and a
                    // 1.5 s warning.
                    float t = missileWarning + missileFireInterval * count;

                    if (pos.y <= handAreaBottomLeft.y)
                    {
                        break;
                    }

                    golem.LaunchMissile(pos + (Vector2)Random.insideUnitCircle * missileError, t, t - missileWarning, missileWarning);

                    count++;
                }
            }
            else if (type == 1)
            {
                float zoneLeft = armadilloEnvironment.transform.position.x + armadilloEnvironment.bossZoneLeftSide;
                float zoneRight = armadilloEnvironment.transform.position.x + armadilloEnvironment.bossZoneRightSide;
                float zoneTop = armadilloEnvironment.transform.position.y + armadilloEnvironment.bossZoneTopSide;
                float zoneBottom = armadilloEnvironment.transform.position.y + armadilloEnvironment.bossZoneBottomSide;

                Vector2 targetPos = CurrentTarget.transform.position;
                Vector2 randomRandPos = new Vector2(targetPos.x + Random.Range(2f, 6f) * (targetPos.x > (handAreaBottomLeft.x + handAreaTopRight.x) / 2 ? 1 : -1) * (targetPos.y > (handAreaBottomLeft.y + handAreaTopRight.y) / 2f ? 1 : -1), handAreaTopRight.y + 5);
                Vector2 dir = (targetPos - randomRandPos).normalized;

                Vector2 basePos = targetPos;
                while (basePos.y < handAreaTopRight.y - 2 && (basePos.x >= handAreaBottomLeft.x && basePos.x <= handAreaTopRight.x))
                {
                    basePos += -dir * missileGap;
                }

                int count = 0;
                for (float a = 0; a < 20; a += missileGap)
                {
                    float t = missileWarning + missileFireInterval * count;

                    Vector2 pos = basePos + dir * a;

                    if (pos.y <= handAreaBottomLeft.y)
                    {
                        break;
                    }

                    // The line point itself gets no missile; each point spawns up to four missiles
                    // 3.6, 7.2, 10.8 and 14.4 units to the left, and the same to the right, with a
                    // tiny vertical jitter.
                    for (int i = 1; i < 5; i++)
                    {
                        Vector2 spreadPos = pos + new Vector2(-i * 3.6f, Random.Range(0, 0.0625f));

                        // Spread points outside the boss zone are dropped rather than clamped.
                        if (spreadPos.x < zoneLeft || spreadPos.x > zoneRight)
                        {
                            continue;
                        }

                        if (spreadPos.y > zoneTop || spreadPos.y < zoneBottom)
                        {
                            continue;
                        }

                        golem.LaunchMissile(spreadPos + (Vector2)Random.insideUnitCircle * missileError, t, t - missileWarning, missileWarning);
                    }

                    for (int i = 1; i < 5; i++)
                    {
                        Vector2 spreadPos = pos + new Vector2(i * 3.6f, Random.Range(0, 0.0625f));

                        if (spreadPos.x < zoneLeft || spreadPos.x > zoneRight)
                        {
                            continue;
                        }

                        if (spreadPos.y > zoneTop || spreadPos.y < zoneBottom)
                        {
                            continue;
                        }

                        golem.LaunchMissile(spreadPos + (Vector2)Random.insideUnitCircle * missileError, t, t - missileWarning, missileWarning);
                    }

                    count++;
                }
            }
            else
            {
                float zoneLeft = armadilloEnvironment.transform.position.x + armadilloEnvironment.bossZoneLeftSide;
                float zoneRight = armadilloEnvironment.transform.position.x + armadilloEnvironment.bossZoneRightSide;
                float zoneTop = armadilloEnvironment.transform.position.y + armadilloEnvironment.bossZoneTopSide;
                float zoneBottom = armadilloEnvironment.transform.position.y + armadilloEnvironment.bossZoneBottomSide;

                float centerX = armadilloEnvironment.transform.position.x + (armadilloEnvironment.bossZoneLeftSide + armadilloEnvironment.bossZoneRightSide) / 2;

                int count = 0;
                Vector2 dir;
                Vector2 dir2;
                Vector2 basePos;
                Vector2 basePos2;

                // Half the time, two diagonals cross the zone from its top corners; otherwise
                // there is a vertical line down the zone centre and a horizontal line at the
                // target's height.
                if (Random.Range(0, 100f) >= 50)
                {
                    dir = new Vector2(zoneRight - zoneLeft, zoneBottom - zoneTop).normalized;
                    dir2 = new Vector2(zoneLeft - zoneRight, zoneBottom - zoneTop).normalized;
                    basePos = new Vector2(zoneLeft, zoneTop);
                    basePos2 = new Vector2(zoneRight, zoneTop);
                }
                else
                {
                    dir = new Vector2(0, -1);
                    // Not normalized, so the horizontal line's points are 1.6 times missileGap
                    // apart.
                    dir2 = new Vector2(1.6f, 0);
                    basePos = new Vector2(centerX, zoneTop);
                    basePos2 = new Vector2(zoneLeft, CurrentTarget.transform.position.y);

                }

                // Both lines share each step's timing, and points outside the zone are skipped, so
                // a diagonal stops after 20 units even in a larger zone.
                for (float a = 0; a < 20; a += missileGap)
                {
                    float t = missileWarning + missileFireInterval * count;

                    Vector2 downPos = basePos + dir * a;
                    Vector2 rightpos = basePos2 + dir2 * a;

                    if (downPos.x >= zoneLeft && downPos.x <= zoneRight && downPos.y <= zoneTop && downPos.y >= zoneBottom)
                    {
                        golem.LaunchMissile(downPos + Random.insideUnitCircle * missileError, t, t - missileWarning, missileWarning);
                    }

                    if (rightpos.x >= zoneLeft && rightpos.x <= zoneRight && rightpos.y <= zoneTop && rightpos.y >= zoneBottom)
                    {
                        golem.LaunchMissile(rightpos + Random.insideUnitCircle * missileError, t, t - missileWarning, missileWarning);
                    }      

                    count++;
                }
            }

            missileLaunch = false;
        }

        if (golem.HeadState == Unit_ArmadilloGolem.AttackState.IDLE &&
            golem.HandState == Unit_ArmadilloGolem.AttackState.IDLE)
        {
            if (handPatternTimer.Update(Time.deltaTime))
            {
                // The bag is refilled and reshuffled when one entry or none is left, before the
                // first entry is used.
                if (randomPatternForRoundRobin.Count <= 1)
                {
                    RestockPatterns();
                }

                switch (randomPatternForRoundRobin[0])
                {
                    case 0:
                        // Random.Range(3, 5) with ints gives 3 or 4.
                        golem.HandPattern_Stomp(Random.Range(3, 5), CurrentTarget.transform);
                        break;
                    case 1:
                        if (hardPatternActivated)
                        {
                            golem.HeadPattern_Subshot(CurrentTarget.transform);
                        }
                        golem.HandPattern_Laser(handAreaBottomLeft.x, handAreaTopRight.x, handAreaBottomLeft.y - 0.75f, handAreaTopRight.y - 1);
                        break;
                    case 2:
                        golem.HeadPattern_SpreadBullet();
                        break;
                    case 3:
                        golem.HandPattern_ShockwaveSmash(CurrentTarget.transform);
                        break;


                }

                randomPatternForRoundRobin.RemoveAt(0);
            }
        }
    }

    /// <summary>
    /// Replaces the hand area and pushes matching bounds to the golem: the laser area is raised 0.5
    /// at the bottom and lowered 3 at the top, and the missile effect zone is widened by 1 on each
    /// side and inset by 3 vertically.
    /// </summary>
    public void SetArea(Vector2 bottomLeft, Vector2 topRight)
    {
        handAreaBottomLeft = bottomLeft;
        handAreaTopRight = topRight;

        golem.SetLaserPatternArea(handAreaBottomLeft.x, handAreaTopRight.x, handAreaBottomLeft.y + 0.5f, handAreaTopRight.y - 3);
        golem.SetMissileFxZone(bottomLeft + new Vector2(-1, 3), topRight + new Vector2(1, -3));
    }

    List<int> randomPatternForRoundRobin = new();

    /// <summary>
    /// Shuffle bag of pattern ids; stomp (0) appears twice, so it comes up twice as often as laser,
    /// spread bullet or shockwave.
    /// </summary>
    void RestockPatterns()
    {
        randomPatternForRoundRobin.Clear();
        randomPatternForRoundRobin.Add(0);
        randomPatternForRoundRobin.Add(0);
        randomPatternForRoundRobin.Add(1);
        randomPatternForRoundRobin.Add(2);
        randomPatternForRoundRobin.Add(3);
        ArrayExtensions.Shuffle(randomPatternForRoundRobin);
    }

    /// <summary>
    /// Advanced each time a message is shown, so each entry of errorMessages is said at most once,
    /// in array order.
    /// </summary>
    int errorMessageIndex = 0;
    Timer sayErrorMessageTimer = new Timer(0.5f);
    bool readySayErrorMessage = false;

    /// <summary>
    /// Only queues the message; the found-enemy update shows it after the 0.5 s timer, and repeated
    /// calls before then still yield one message.
    /// </summary>
    public void SayErrorMessage()
    {
        if (isServer == false)
        {
            return;
        }

        if (errorMessageIndex >= errorMessages.Length)
        {
            return;
        }

        readySayErrorMessage = true;
    }

    public void SayErrorMessage_DramaticDying()
    {
        if (isServer == false)
        {
            return;
        }

        CreateSpeechBubble(errorMessage_DramaticDying.key, false, 2.5f, false, null);
    }

    /// <summary>
    /// Mirror's Server attribute keeps the call on the server; the RPC then builds the bubble on
    /// every client.
    /// </summary>
    [Server]
    public void CreateInstantSpeechBubble(string key, bool showName = true, float time = 2.5f, Loc.KeywordValue[] keywords = null)
    {
        RpcCreateInstantSpeechBubble(key, showName, time, keywords);
    }

    [ClientRpc]
    private void RpcCreateInstantSpeechBubble(string key, bool showName, float time, Loc.KeywordValue[] keywords)
    {
        string name = string.Empty;
        if (showName)
        {
            name = Avatar.Name.ToString();
        }

        string speechText = Loc._(key);
        if (keywords != null)
        {
            // Keywords are substituted into the localized text; without keywords, the plain
            // localized text is used.
            speechText = Loc.Convert(Loc._(key), keywords);
        }

        // The bubble is instantiated rather than pooled and parented under the world UI root. It
        // is activated only after Initialize, then bound to the speaker and its actor.
        var bubble = Instantiate(speechBubblePrefab, transform.position, Quaternion.identity, UIManager.Instance.GetRootFromType(EUIObjectPoolingParent.World).transform);
        bubble.Initialize(initialDelay: 0, _nameText: name, _speechText: speechText, _showTime: time, _showFront: true);
        bubble.gameObject.SetActive(true);
        bubble.SetTopdownActor(TopdownActor);
        bubble.SetSpeaker(transform);
        // Every client also records the line in the game log under the avatar's name, whether or
        // not the name was shown.
        GameLogWriter.Instance.WriteLog(Avatar.Name.ToString() + " : \"" + speechText + "\"", Color.white);

    }
}
