/*
 * A panel whose two actions record the player's data-collection choice through OptionsBinding and
 * then close the panel.
 */
using UnityEngine;

public class UI_DataAgreementPanel : UIBase
{
    public override void OnOpened()
    {
        base.OnOpened();
    }

    public override void OnClosed()
    {
        base.OnClosed();
    }

    public void Agree()
    {
        // The finally block closes the panel even if storing the choice throws. The exception is
        // only logged, not rethrown.
        try
        {
            OptionsBinding.Instance.ChangeDataCollectionAgreementState(true);
        }
        catch (System.Exception ex)
        {
            Debug.LogException(ex);
        }
        finally
        {
            Close();
        }

    }

    public void Decline()
    {
        try
        {
            OptionsBinding.Instance.ChangeDataCollectionAgreementState(false);
        }
        catch (System.Exception ex)
        {
            Debug.LogException(ex);
        }
        finally
        {
            Close();
        }
    }
}
