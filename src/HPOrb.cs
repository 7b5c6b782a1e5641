/*
 * Server-driven health pickup that drops with a jump-and-slide motion, then flies to its target
 * avatar and heals it on contact. Each server Update first fades the orb for every other player.
 * It then applies gravity and friction until the orb settles and attaches it to the target if the
 * target is within 12 units. An attached orb homes in at 10 units per second and heals within 0.8
 * units. After healing it hides through RpcHide and destroys itself once waitDestroyTimer fires,
 * and server-spawned orbs sit in managedHpInstances so ClearExpInstances can remove them all.
 */
using Mirror;
using UnityEngine;
using System.Collections.Generic;
using FMODUnity;

public class HPOrb : NetworkBehaviour
{
  /// <summary>
  /// Filled in OnStartServer and emptied only by ClearExpInstances.
  /// </summary>
  public static List<GameObject> managedHpInstances = new List<GameObject>();

  public UnitAvatar target;
  private UnitAvatar acquired;

  public SpriteRenderer spriteRenderer;
  
  public int amount = 100;
  
  private Timer collisionTimer = new Timer(0.2f);
  
  [Header("Physics")]
  public float yVelocity;
  public Vector2 moveVelocity;

  public GameObject acquireFxPrefab;

  public StudioEventEmitter acquireSoundEvent;
  
  private TopdownActorRenderingMetadata topdownActor;

  /// <summary>
  /// Height of the body above the ground while the orb lies at rest.
  /// </summary>
  private const float restingHeight = 0.0625f;
  
  public static void ClearExpInstances()
  {
    foreach (var expOrb in managedHpInstances)
    {
      Destroy(expOrb);
    }
    managedHpInstances.Clear();
  }
  
  [Header("Destroy")]
  private Timer waitDestroyTimer = new Timer(1f);

  private float angle;

  private float localY;

  private void Awake()
  {
    topdownActor = GetComponent<TopdownActorRenderingMetadata>();
    localY = restingHeight;
  }

  private TopdownRigidbody[] rigidbodies = new TopdownRigidbody[10];
  
  private int serverPhase = -1;

  [ServerCallback]
  private void Update()
  {
    // Server only
    if (!NetworkServer.active) return;

    if (!target)
    {
      NetworkServer.Destroy(gameObject);
      return;
    }
    
    // A disabled body renderer means the heal already happened, and the orb lingers until
    // waitDestroyTimer fires.
    if (!topdownActor.bodyRenderer.enabled)
    {
      if (waitDestroyTimer.Update(Time.deltaTime))
      {
        NetworkServer.Destroy(gameObject);
      }
      return;
    }
     
    // One-time step: every player other than the target gets a translucent orb through
    // TargetSetColor.
    if (serverPhase == -1)
    {
      foreach (var playerSpawner in PlayerSpawner.MultiplayerList)
      {
        if (target != playerSpawner.PlayerAvatar)
          TargetSetColor(playerSpawner.connectionToClient);
      }

      serverPhase = 0;
    }
    
    
    if (acquired && !acquired.IsDead)
    {
      var dir = acquired.transform.position - transform.position;
      var magnitude = dir.magnitude;
      if (magnitude < 0.8f)
      {
        acquired.Heal(amount);
        // Without a client connection the sound plays here instead of through a target RPC.
        if (target.connectionToClient == null)
        {
          if (acquireSoundEvent)
            acquireSoundEvent.Play();
        }
        else
        {
          TargetAcquire(target.connectionToClient);
        }
        RpcHide(target.transform.position);
        topdownActor.bodyRenderer.enabled = false;
      }
      else
      {
        transform.Translate(dir.normalized * (10f * Time.deltaTime));
      }
    }
    else
    {
      // Gravity of 25 units per second squared lowers localY, and on landing it snaps back to
      // restingHeight.
      yVelocity +=  -25f * Time.deltaTime;
      localY += yVelocity * Time.deltaTime;
      if (yVelocity < 0 && localY <= restingHeight)
      {
        // The orb locks onto the target only after it has landed and collisionTimer reports true,
        // and only if the target is closer than 12 units.
        if (collisionTimer.Update(Time.deltaTime))
        {
          var dir = target.transform.position - transform.position;
          var magnitude = dir.magnitude;
          if (magnitude < 12f)
            acquired = target;
        }
        localY = restingHeight;
      }

      // Grounded orbs lose horizontal speed ten times faster, 30 instead of 3 units per second
      // every second.
      var halt = yVelocity < 0 && localY <= restingHeight
        ? 3f * Time.deltaTime * 10
        : 3f * Time.deltaTime;
      moveVelocity = Vector2.MoveTowards(moveVelocity, Vector2.zero, halt);

      // A tile within the velocity's magnitude along its direction stops the orb from moving that
      // frame.
      var hit = Physics2D.Raycast(transform.position, moveVelocity.normalized, moveVelocity.magnitude, CombatManager.TileLayerMask);
      if (!hit)
        transform.Translate(moveVelocity * Time.deltaTime);
    }
    

    var sinV = (Mathf.Sin(angle) * 0.15f) + restingHeight;

   topdownActor.body.localPosition = new Vector3(0, localY + sinV, 0f);
  }

  public override void OnStartServer()
  {
    base.OnStartServer();

    managedHpInstances.Add(gameObject);
  }

  public override void OnStartClient()
  {
    base.OnStartClient();
    // Only the owning client draws the sprite.
    spriteRenderer.enabled = isOwned;
  }
  
  [TargetRpc]
  public void TargetSetColor(NetworkConnectionToClient conn)
  {
    var c = spriteRenderer.color;
    c.a = 0.25f;
    spriteRenderer.color = c;
  }
  
  /// <summary>
  /// Sets the launch: the horizontal slide and the upward speed that Update then consumes.
  /// </summary>
  public void AddPhysicalForce(Vector2 move, float jump)
  {
    moveVelocity = move;
    yVelocity = jump;
  }

  [ClientRpc]
  void RpcHide(Vector3 pos)
  {
    if (acquireFxPrefab)
      SpriteFx.Pool.Spawn(acquireFxPrefab, pos, null).SetBodyYPos(topdownActor.CenterYPos);
    topdownActor.bodyRenderer.enabled = false;
  }

  [TargetRpc]
  void TargetAcquire(NetworkConnectionToClient conn)
  {
    if (acquireSoundEvent)
      acquireSoundEvent.Play();
  }
}
