/*
 * A networked seal point for the boss. Seal forwards to the boss's Seal on the server directly, or
 * from a client through a Command that any client may send. Each frame, the server copies the
 * boss's seal ratio and fully-sealed state into SyncVars. Clients use these to show and fill a
 * seal bar, and to remove it after a delay once sealing is complete. The Interactable's check
 * refuses interaction after sealing.
 */
using Mirror;
using System.Collections;
using UnityEngine;

public class QQBossSealCircle : NetworkBehaviour
{
    public Interactable interactable;
    public Unit_QQBoss target;
    [SyncVar]
    private bool isSealed;
    [SyncVar]
    private float ratio;
    public float Ratio => ratio;

    public UI_QliphothSealBar sealBarPrefab;
    private UI_QliphothSealBar sealBarInstance;

    [Tooltip("완전 봉인 후 봉인바가 사라지기까지의 여운 시간(초).")]
    public float sealBarRemoveDelay = 1.5f;
    private Coroutine sealBarRemoveCoroutine;

    public void Initialize(Unit_QQBoss target)
    {
        this.target = target;
    }

    private void Start()
    {
        if (interactable != null)
        {
            interactable.CheckInteractable += CanInteract;
        }
    }

    private void OnDestroy()
    {
        if (interactable != null)
        {
            interactable.CheckInteractable -= CanInteract;
        }

        DestroySealBar();
    }

    bool CanInteract()
    {
        return !isSealed;
    }

    private void Update()
    {
        if (isServer && target != null)
        {
            ratio = target.SealRatioServer;

            // isSealed is latched: once true, nothing here resets it.
            if (!isSealed && target.IsFullySealed)
            {
                isSealed = true;
            }
        }

        if (isClient)
        {
            UpdateSealBarClient();
        }
    }

    private void UpdateSealBarClient()
    {
        if (isSealed)
        {
            // The coroutine null check makes the removal start only once; if no bar exists at
            // sealing, none is made, since EnsureSealBar refuses when sealed.
            if (sealBarInstance != null && sealBarRemoveCoroutine == null)
            {
                sealBarInstance.gaugeRatio = 1f;
                sealBarRemoveCoroutine = StartCoroutine(RemoveSealBarAfterDelay(sealBarRemoveDelay));
            }
            return;
        }

        // The bar appears only once there is progress, unless Seal already created it.
        if (ratio > 0f)
        {
            EnsureSealBar();
        }

        if (sealBarInstance != null)
        {
            sealBarInstance.gaugeRatio = Ratio;
        }
    }

    private void EnsureSealBar()
    {
        if (isSealed || sealBarInstance != null || sealBarPrefab == null)
        {
            return;
        }

        sealBarInstance = Instantiate(sealBarPrefab, transform);
    }

    private IEnumerator RemoveSealBarAfterDelay(float delay)
    {
        yield return new WaitForSeconds(delay);
        DestroySealBar();
    }

    /// <summary>
    /// Stops a pending removal first, so the bar is not destroyed twice; OnDestroy also calls this
    /// to clean up.
    /// </summary>
    private void DestroySealBar()
    {
        if (sealBarRemoveCoroutine != null)
        {
            StopCoroutine(sealBarRemoveCoroutine);
            sealBarRemoveCoroutine = null;
        }

        if (sealBarInstance != null)
        {
            Destroy(sealBarInstance.gameObject);
            sealBarInstance = null;
        }
    }

    /// <summary>
    /// On a host, isServer and isClient are both true, so the boss is sealed directly and the bar
    /// is created at once.
    /// </summary>
    public void Seal()
    {
        if (isServer)
        {
            LocalSeal();
        }
        else
        {
            CmdSeal();
        }

        if (isClient)
        {
            EnsureSealBar();
        }
    }

    [Command(requiresAuthority = false)]
    public void CmdSeal()
    {
        LocalSeal();
    }

    void LocalSeal()
    {
        target.Seal();
    }
}
