/*
 * Builds a breakable barrier from up to ten segment objects laid in a row or column. The server
 * picks its element type, and the length and direction are pushed to clients by RPC.
 * SetCustomSettings on the server calls RpcSetCustomSettings, which, like Import, stores length
 * and direction and then refreshes segment visibility, collider size and segment positions.
 * Successful hits send a hit trigger to clients, which lets the GetTransition state machine replay
 * the element-and-direction state. Breaking spawns element-specific effects over each active
 * segment, and Export writes the same two settings that Import reads.
 */
using System.Collections.Generic;
using UnityEngine;
using System;
using System.Xml.Linq;
using Mirror;

public class BreakableProp_ElementalBarrier : BreakableProp, IXml
{
    [Header("Elemental Barrier")]
    public bool isRandomElementalType = true;
    public Transform barrierRoot;
    /// <summary>
    /// Segment objects by index; index i is shown only while i is below barrierLength, and Import
    /// clamps the length to this array's size.
    /// </summary>
    public GameObject[] barriers = new GameObject[10];
    /// <summary>
    /// Number of active segments; it drives visibility, collider size, segment placement, the
    /// renderer list built in Start and how many break effect sets OnRpcBreak spawns.
    /// </summary>
    [Range(1, 10)] public int barrierLength = 1;
    // 장벽 방향(가로/세로)
    public enum EDirection
    {
        Horizontal, // 가로 방향
        Vertical    // 세로 방향
    }
    public EDirection direction = EDirection.Horizontal;
    public BoxCollider2D barrierCollider;
    public BoxCollider2D hitboxCollider;
    Animator2D_MultipleSpriteRenderer barrierAnimator;
    /// <summary>
    /// Set on each client by RpcSetHitTrigger after a successful hit, and read by the
    /// self-transitions built in GetTransition.
    /// </summary>
    private Trigger hitTrigger = new Trigger();

    [Header("Barrier Destroy Fx")]
    public GameObject[] barrierDestroyFxs_Lightning;
    public GameObject[] barrierDestroyFxs_Ice;
    public GameObject[] barrierDestroyFxs_Fire;
    public GameObject[] barrierDestroyFxs_Physical;

    public override void OnStartServer()
    {
        base.OnStartServer();

        // Randomizer 초기화
        System.Random randomizer = new System.Random(RandomID);

        // 속성 설정 로직
        if (isBreakableByElemental && isRandomElementalType)
        {
            // Next(0, 4) returns 0 to 3, cast straight to the element enum; this runs only when
            // the prop can be broken by elements and random typing is on.
            NetworkelementalType = (EDamageElementalType)randomizer.Next(0, 4);
        }
    }

    /// <summary>
    /// Entry point for changing length and direction at run time; on a non-server instance it does
    /// nothing, and the values reach the fields only inside the RPC body.
    /// </summary>
    public void SetCustomSettings(int length, EDirection direction)
    {
        // 서버 사이드에서만 실행
        if (!isServer)
            return;

        // 클라이언트들에게 설정 동기화 (서버에서 호출)
        RpcSetCustomSettings(length, direction);
    }

    private void UpdateBarrierVisibility()
    {
        if (barrierRoot == null)
            return;

        // 모든 배리어 오브젝트 비활성화 후 필요한 만큼만 활성화

        for (int i = 0; i < barriers.Length; i++)
        {
            if (barriers[i] != null)
            {
                // 프리팹이 개별 배리어 오브젝트 활성화/비활성화 토글
                barriers[i].SetActive(i < barrierLength);
            }
        }
    }

    // 콜라이더 크기 업데이트
    private void UpdateColliderSize()
    {
        // Both colliders must be assigned; if either is missing, neither is resized.
        if (barrierCollider != null && hitboxCollider != null)
        {
            // The segment count lies along the long axis and one unit across it; length 3
            // horizontal gives a 3 by 1 collider.
            if (direction == EDirection.Horizontal)
            {
                barrierCollider.size = new Vector2(barrierLength, 1);
            }
            else
            {
                barrierCollider.size = new Vector2(1, barrierLength);
            }

            // The hitbox stays 0.375 larger on each axis than the blocking collider, 3.375 by
            // 1.375 in the case above.
            hitboxCollider.size = barrierCollider.size + new Vector2(0.375f, 0.375f);
        }
    }

    private void UpdateBarrierPositions()
    {
        if (barrierRoot == null)
            return;

        // Only active segments are placed, and the loop also stops at the end of the array.
        for (int i = 0; i < barrierLength && i < barriers.Length; i++)
        {
            if (barriers[i] != null)
            {
                Vector3 position;
                if (direction == EDirection.Horizontal)
                {
                    // 가로 방향: 중앙 기준으로 배치
                    float centerOffset = (barrierLength - 1) * 0.5f;
                    position = new Vector3(i - centerOffset, -0.5f, 0);
                }
                else
                {
                    // 세로 방향: 중앙 기준으로 배치
                    float centerOffset = (barrierLength - 1) * 0.5f;
                    // Vertical segments are centred the same way and then shifted down by 0.5;
                    // length 3 gives y values of -1.5, -0.5 and 0.5.
                    position = new Vector3(0, (i - centerOffset) - 0.5f, 0);
                }

                barriers[i].transform.localPosition = position;
            }
        }
    }

    [ClientRpc]
    public void RpcSetCustomSettings(int length, EDirection direction)
    {
        // 클라이언트 측 설정
        barrierLength = length;
        this.direction = direction;

        // 하이라키에 있는 모든 설정값 동기화
        UpdateBarrierVisibility();
        UpdateColliderSize();
        UpdateBarrierPositions();
    }

    public override EApplyDamageResult ApplyDamage(DamageInstance instance)
    {
        var res = base.ApplyDamage(instance);
        // Clients hear about the hit only when the base prop accepted the damage.
        if (res == EApplyDamageResult.Success)
        {
            RpcSetHitTrigger();
        }
        return res;
    }

    [ClientRpc]
    private void RpcSetHitTrigger()
    {
        hitTrigger.SetValue(true);
    }

    protected override void OnRpcBreak()
    {
        base.OnRpcBreak();

        // One set of effects per active segment, placed at that segment's world position.
        for (int i = 0; i < barrierLength; i++)
        {
            GameObject[] prefabs = null;

            // Any other element value leaves prefabs null, so no effects spawn for that segment.
            switch (elementalType)
            {
                case EDamageElementalType.Lightning:
                    prefabs = barrierDestroyFxs_Lightning;
                    break;
                case EDamageElementalType.Ice:
                    prefabs = barrierDestroyFxs_Ice;
                    break;
                case EDamageElementalType.Fire:
                    prefabs = barrierDestroyFxs_Fire;
                    break;
                case EDamageElementalType.Physical:
                    prefabs = barrierDestroyFxs_Physical;
                    break;
            }

            if (prefabs != null && prefabs.Length > 0)
            {
                // Integer Range(0, 2) yields 0 or 1, so each segment picks the odd or the even
                // indices with equal chance.
                bool useOddIndices = UnityEngine.Random.Range(0, 2) > 0;
                List<int> fxIndices = useOddIndices ? new List<int> { 1, 3, 5 } : new List<int> { 0, 2, 4 };
                // The loop stops at the first index past the array; with four prefabs and odd
                // indices, 1 and 3 spawn and 5 ends it.
                for (int j = 0; j < fxIndices.Count && fxIndices[j] < prefabs.Length; j++)
                {
                    // Each effect appears 1.5 units above its segment and plays at a random speed
                    // between 0.75 and 1.5.
                    SpriteFx spriteFx = SpriteFx.Pool.Spawn(prefabs[fxIndices[j]], barriers[i].transform.position + new Vector3(0f, 1.5f, 0f));
                    spriteFx.animationSpeed = UnityEngine.Random.Range(0.75f, 1.5f);
                }
            }
        }
    }

    protected override List<FSMTransitionMetadata> GetTransition()
    {
        List<FSMTransitionMetadata> trans = base.GetTransition();
        // From IDLE the machine enters one of eight states chosen by direction and element; each
        // such state loops back to itself while the hit trigger reports triggered.
        trans.Add(new FSMTransitionMetadata("IDLE", "LIGHTNING_H", new FSMTransitionCriteria(() => (direction == EDirection.Horizontal && elementalType == EDamageElementalType.Lightning))));
        trans.Add(new FSMTransitionMetadata("IDLE", "LIGHTNING_V", new FSMTransitionCriteria(() => (direction == EDirection.Vertical && elementalType == EDamageElementalType.Lightning))));
        trans.Add(new FSMTransitionMetadata("LIGHTNING_H", "LIGHTNING_H", new FSMTransitionCriteria(() => hitTrigger.IsTriggered())));
        trans.Add(new FSMTransitionMetadata("LIGHTNING_V", "LIGHTNING_V", new FSMTransitionCriteria(() => hitTrigger.IsTriggered())));

        trans.Add(new FSMTransitionMetadata("IDLE", "ICE_H", new FSMTransitionCriteria(() => (direction == EDirection.Horizontal && elementalType == EDamageElementalType.Ice))));
        trans.Add(new FSMTransitionMetadata("IDLE", "ICE_V", new FSMTransitionCriteria(() => (direction == EDirection.Vertical && elementalType == EDamageElementalType.Ice))));
        trans.Add(new FSMTransitionMetadata("ICE_H", "ICE_H", new FSMTransitionCriteria(() => hitTrigger.IsTriggered())));
        trans.Add(new FSMTransitionMetadata("ICE_V", "ICE_V", new FSMTransitionCriteria(() => hitTrigger.IsTriggered())));

        trans.Add(new FSMTransitionMetadata("IDLE", "FIRE_H", new FSMTransitionCriteria(() => (direction == EDirection.Horizontal && elementalType == EDamageElementalType.Fire))));
        trans.Add(new FSMTransitionMetadata("IDLE", "FIRE_V", new FSMTransitionCriteria(() => (direction == EDirection.Vertical && elementalType == EDamageElementalType.Fire))));
        trans.Add(new FSMTransitionMetadata("FIRE_H", "FIRE_H", new FSMTransitionCriteria(() => hitTrigger.IsTriggered())));
        trans.Add(new FSMTransitionMetadata("FIRE_V", "FIRE_V", new FSMTransitionCriteria(() => hitTrigger.IsTriggered())));

        trans.Add(new FSMTransitionMetadata("IDLE", "PHYSICAL_H", new FSMTransitionCriteria(() => (direction == EDirection.Horizontal && elementalType == EDamageElementalType.Physical))));
        trans.Add(new FSMTransitionMetadata("IDLE", "PHYSICAL_V", new FSMTransitionCriteria(() => (direction == EDirection.Vertical && elementalType == EDamageElementalType.Physical))));
        trans.Add(new FSMTransitionMetadata("PHYSICAL_H", "PHYSICAL_H", new FSMTransitionCriteria(() => hitTrigger.IsTriggered())));
        trans.Add(new FSMTransitionMetadata("PHYSICAL_V", "PHYSICAL_V", new FSMTransitionCriteria(() => hitTrigger.IsTriggered())));

        // Any state moves to BROKEN once the prop is broken; the name check keeps it from
        // re-entering BROKEN.
        trans.Add(new FSMTransitionMetadata("ANY", "BROKEN", new FSMTransitionCriteria(() => IsBroken && animator.CurrentStateName != "BROKEN")));
        return trans;
    }

    protected override void Start()
    {
        base.Start();
        // The renderer list is built once, from the segments that are active when Start runs.
        if (barrierAnimator == null)
        {
            barrierAnimator = GetComponent<Animator2D_MultipleSpriteRenderer>();
            barrierAnimator.spriteRenderers = new List<SpriteRenderer>();
            for (int i = 0; i < barrierLength && i < barriers.Length; i++)
            {
                if (barriers[i] != null)
                {
                    barrierAnimator.spriteRenderers.Add(barriers[i].GetComponent<SpriteRenderer>());
                }
            }
        }
    }

    public void Import(XElement element)
    {
        // Import expects an element containing a barrier child, while Export returns the barrier
        // element itself; a missing child leaves all settings unchanged.
        XElement barrierElement = element.Element("barrier");
        if (barrierElement == null) return;

        // 길이
        XElement lengthElement = barrierElement.Element("length");
        if (lengthElement != null)
        {
            // int.Parse throws on non-numeric text; the clamp keeps the result between 1 and the
            // array size, so 15 becomes 10 with the default array.
            int len = int.Parse(lengthElement.Value);
            barrierLength = Mathf.Clamp(len, 1, barriers.Length);
        }
        // 가로/세로
        XElement dirElement = barrierElement.Element("direction");
        // An unrecognised direction name leaves the current direction as it is.
        if (dirElement != null && Enum.TryParse(dirElement.Value, out EDirection dirValue))
        {
            direction = dirValue;
        }
        UpdateBarrierVisibility();
        UpdateColliderSize();
        UpdateBarrierPositions();
    }

    public XElement Export()
    {
        XElement barrierElement = new XElement("barrier");

        // 길이
        barrierElement.Add(new XElement("length", barrierLength));
        // 세로/가로
        barrierElement.Add(new XElement("direction", direction.ToString()));
        return barrierElement;
    }

}
