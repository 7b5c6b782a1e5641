/*
 * A prop character that turns to face the nearest nearby player and, while cursed, periodically
 * says a random line in a speech bubble. A player interaction sends CmdRemoveCurse to the server,
 * which clears the synced isCursed flag and drops EXP, and the SyncVar hook plays the decurse
 * sequence: bubble removal, effects, particle stop and a closing line. Start uses RandomID to vary
 * the say cooldown and the detection range per instance. CheckInteractable allows interaction only
 * while cursed and while the camera's observed avatar is not in battle.
 */
using System;
using System.Collections;
using Mirror;
using UnityEngine;
using Random = UnityEngine.Random;

public class MolePrisonerAsProp : NetworkBehaviour , IRandomID
{
    [Header("Body")]
    public Transform body;

    [Header("Update")]
    public Timer updateTimer = new(0.2f);
    public float ignoreDistance = 6;

    [Header("Random Say")]
    public float bubbleHeight = 1;
    public Timer sayCoolDownTimer = new(10);
    public LocalizedString[] randomSayings = Array.Empty<LocalizedString>();
    public Interactable interactable;
    private bool closePlayer;
    private UI_SpeechBubble currentSaying;
    private bool canSay;

    [Header("Cursed")]
    [SyncVar(hook = nameof(HandleCursedChanged))]
    public bool isCursed = true;
    public LocalizedString[] removeCurseSayings = Array.Empty<LocalizedString>();
    public GameObject decurseFxPrefab;
    private bool isEXPAlreadyDropped;
    public GameObject decurseObject;
    
    [Header("Discourage")]
    public ElementalParticle discourageParticle;
    public int RandomID { get; private set; }
    public void SetRandomID(int id)
    {
        RandomID = id;
    }

    private void Awake()
    {
        interactable.OnInteraction += OnInteraction;
        interactable.CheckInteractable += CheckInteractable;
    }

    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.blue;
        Gizmos.DrawWireSphere(transform.position, ignoreDistance);
    }

    private void OnDestroy()
    {
        interactable.OnInteraction -= OnInteraction;
        interactable.CheckInteractable -= CheckInteractable;

        if (currentSaying)
        {
            currentSaying.Despawn();
            currentSaying = null;
        }
    }

    private void Start()
    {
        var rand = new System.Random(RandomID);
        // Starting the cooldown full lets the first line come as soon as the conditions allow.
        sayCoolDownTimer.Ratio = 1f;
        // Both factors come from the RandomID-seeded generator, so every peer scales an instance
        // the same way; e.g. a range factor of 0.5 turns ignoreDistance 6 into 3.
        sayCoolDownTimer.time *= rand.GetFloat(0.65f, 1f);
        ignoreDistance *= rand.GetFloat(0.5f, 1f);

        discourageParticle.SetMatrix(false, transform.position, new Vector2(1, 1));
    }

    private void LateUpdate()
    {
        if (updateTimer.Update(Time.deltaTime))
        {
            PlayerSpawner nearest = null;
            float distance = float.MaxValue;
            foreach (var player in PlayerSpawner.MultiplayerList)
            {
                if (player == null) continue;
                float currDistance = Vector3.Distance(transform.position, player.transform.position);
                // Only players strictly inside ignoreDistance count.
                if (currDistance < distance && currDistance < ignoreDistance)
                {
                    distance = currDistance;
                    nearest = player;
                }
            }

            if (nearest)
            {
                closePlayer = true;
                var direction = nearest.transform.position - this.transform.position;
                // Flips the body horizontally toward the player; Mathf.Sign returns 1 for zero, so
                // a player straight above or below leaves it facing right.
                body.localScale =
                    new Vector3(Mathf.Sign(direction.x), 1, 1);
            }
            else
            {
                closePlayer = false;
            }
        }

        sayCoolDownTimer.AddTimer(Time.deltaTime);
        // canSay is armed only once the cooldown is full while no player is close, so a line is
        // triggered by a player arriving, not by one standing nearby.
        if (sayCoolDownTimer.Check() && !canSay)
        {
            if (!closePlayer)
            {
                canSay = true;
            }
        }

        if (canSay && closePlayer)
        {
            // Called with zero so no time is added; when it reports true the line is spoken and
            // canSay is cleared.
            if (sayCoolDownTimer.Update(0))
            {
                canSay = false;

                if (currentSaying)
                {
                    currentSaying.Despawn();
                    currentSaying = null;
                }

                // Once uncursed, the cooldown is still consumed but nothing is said.
                if (isCursed)
                {
                    currentSaying = CreateSpeechBubble(randomSayings.GetRandom().ToString());
                }
            }
        }
    }

    private bool CheckInteractable()
    {
        var cond = true;
        if (GameCamera.Instance && GameCamera.Instance.Observer)
        {
            // An observed avatar with a positive isInBattle blocks interaction; without a camera
            // or observer only the curse matters.
            cond = GameCamera.Instance.Observer.isInBattle <= 0;
        }
        
        return cond && isCursed;
    }

    public UI_SpeechBubble CreateSpeechBubble(string context)
    {
        UI_SpeechBubble element = UIManager.Pool.Spawn<UI_SpeechBubble>(transform.position);
        element.Initialize(bubbleHeight, "", context, 3, true, false);
        element.speaker = transform;

        return element;
    }

    public void DestroySpeechBubble()
    {
        if (currentSaying)
        {
            currentSaying.Despawn();
            currentSaying = null;
        }
    }

    private void OnInteraction(GameObject actor)
    {
        if (actor.GetComponent<PlayerAvatar>())
        {
            CmdRemoveCurse();
        }
    }

    /// <summary>
    /// requiresAuthority is false, so a client that does not own this object can still send the
    /// command.
    /// </summary>
    [Command(requiresAuthority = false)]
    private void CmdRemoveCurse()
    {
        isCursed = false;
        // DropEXP's own flag keeps repeated commands from dropping EXP more than once.
        DropEXP(2);
    }

    private void HandleCursedChanged(bool oldValue, bool newValue)
    {
        // Runs on each client when isCursed changes: true restarts the particle matrix, false
        // starts the decurse sequence.
        if (newValue)
        {
            discourageParticle.SetMatrix(false, transform.position, new Vector2(1, 1));
        }
        else
        {
            StartCoroutine(DecurseCoroutine());
        }
    }

    /// <summary>
    /// The closing bubble is not stored in currentSaying, so neither DestroySpeechBubble nor
    /// OnDestroy removes it.
    /// </summary>
    private IEnumerator DecurseCoroutine()
    {
        DestroySpeechBubble();
        if (decurseObject)
        {
            Instantiate(decurseObject, this.transform.position, Quaternion.identity);
        }
        yield return new WaitForSeconds(1.5f);
        
        if (decurseFxPrefab)
        {
            SpriteFx.Pool.Spawn(decurseFxPrefab, this.transform.position).SetBodyYPos(0.5f);
        }
        discourageParticle.Stop();
        
        yield return new WaitForSeconds(0.85f);

        CreateSpeechBubble(removeCurseSayings.GetRandom().ToString());
    }
    
    [Server]
    private void DropEXP(int expCount)
    {
        // Set before spawning, so only the first call drops anything.
        if (isEXPAlreadyDropped) return;
        isEXPAlreadyDropped = true;
        
        var exp = Resources.Load<GameObject>("Exp");
        
        // For each connection, spawns expCount EXP objects of amount 100, targeted at that
        // connection's UnitAvatar when it has one; e.g. two connections and expCount 2 give four
        // objects.
        foreach (var connection in NetworkServer.connections)
        {
	        UnitAvatar unit = null;
	        if (connection.Value.identity)
	        {
		        unit = connection.Value.identity.GetComponent<UnitAvatar>();
	        }
	        
            for(int i = 0; i < expCount; i ++)
            {
                // The z coordinate is zeroed, and each object gets a random push after it has been
                // network-spawned.
                var spawned = Instantiate(exp, transform.position.Update(z: 0), Quaternion.identity);
                var expInstance = spawned.GetComponent<Exp>();
                
                expInstance.target = unit;
                expInstance.amount = 100;
                
                // The object is spawned with the connection's avatar as owner, or with no owner
                // when the connection has none.
                NetworkServer.Spawn(spawned.gameObject, unit ? unit.gameObject : null);
                
                expInstance.AddPhysicalForce(UnityEngine.Random.insideUnitCircle * 3, 
                    UnityEngine.Random.Range(3, 5.0f));
            }
        }
    }
}
