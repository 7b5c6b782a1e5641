/*
 * Abstract base for effects driven by Play and Stop, which follow a target transform each frame
 * while followOwner is set. SetMultiplayerTransparent turns a per-owner option into an alpha that
 * subclasses apply in SetTransparent.
 */
using UnityEngine;

public abstract class ScriptableFx : MonoBehaviour
{
    private Transform _followTarget;

    [Header("Follow")]
    public bool followOwner = true;

    public abstract void Play();
    public abstract void Stop();
    protected abstract void SetTransparent(bool isTransparent, float alpha);

    public void SetMultiplayerTransparent(bool isTransparent, int ownerIndex)
    {
        if (!isTransparent)
        {
            SetTransparent(false, 1f);
            return;
        }
        else
        {
            // Without an options instance the call returns and the effect keeps whatever
            // transparency it already had.
            if (!OptionsBinding.Instance)
            {
                return;
            }

            // An ownerIndex other than 0 or 1 keeps 0 here and so ends in the opaque default case.
            int opacity = 0;
            if (ownerIndex == 0)
            {
                opacity = OptionsBinding.Instance.Options.GetInt("PartyMemberFX", 1);
            }
            else if (ownerIndex == 1)
            {
                opacity = OptionsBinding.Instance.Options.GetInt("MyFX", 0);
            }

            switch (opacity)
            {
                case 1:
                    SetTransparent(true, 0.5f);
                    break;

                case 2:
                    SetTransparent(true, 0.15f);
                    break;

                case 3:
                    SetTransparent(true, 0f);
                    break;

                default:
                    SetTransparent(false, 1f);
                    break;
            }
        }
    }

    /// <summary>
    /// Subclasses that override Update must call this base to keep following.
    /// </summary>
    protected virtual void Update()
    {
        if (followOwner && _followTarget)
        {
            transform.position = _followTarget.position;
        }
    }

    public void SetFollowTarget(Transform target)
    {
        _followTarget = target;

        if (target)
        {
            transform.position = target.position;
        }
    }
}
