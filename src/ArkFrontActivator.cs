/*
 * The server reads three switches from SwitchManager at start and every 0.25 s in LateUpdate into
 * SyncVars, whose hooks run UpdateObject when changes apply. UpdateObject toggles the pit, fill,
 * ark, shrine doors and portal from the three flags, and an optional miniscript can block the
 * portal.
 */
using Mirror;
using UnityEngine;
using UnityEngine.Rendering.Universal;

public class ArkFrontActivator : NetworkBehaviour
{
    public GameObject pitObject;
    public GameObject tempFillObject;
    public GameObject arkObject;
    public GameObject arkshrineTempDoorObject;
    public GameObject arkshrineDoorObject;
    public GameObject arkshrinePortalObject;

    [SyncVar(hook = nameof(HookDestinyValue))]
    public bool destinyValue;

    [SyncVar(hook = nameof(HookPuzzleSwitchValue))]
    public bool puzzleSwitchValue;

    [SyncVar(hook = nameof(HookSwitchValue))]
    public bool fillSwitchValue;

    /// <summary>
    /// Polling interval: LateUpdate rereads the switches when delayTimer.Update reports true.
    /// </summary>
    Timer delayTimer = new Timer(0.25f);

    [Header("Parameter Miniscript")]
    [MiniscriptString]
    public string parameterMiniscript = "";

    void HookDestinyValue(bool oldValue, bool newValue)
    {
        UpdateObject();
    }

    void HookPuzzleSwitchValue(bool oldValue, bool newValue)
    {
        UpdateObject();
    }

    void HookSwitchValue(bool oldValue, bool newValue)
    {
        UpdateObject();
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
        destinyValue = SwitchManager.GetDestinySwitch("FillTheCliffClear");
        fillSwitchValue = SwitchManager.GetSwitch("ArkFillTheHole");
        puzzleSwitchValue = SwitchManager.GetSwitch("RestoreTablet_Done");
        // Applies the visuals on the server once, since assignments here need not run the hooks
        // there.
        UpdateObject();
    }

    [ServerCallback]
    void LateUpdate()
    {
        if (!NetworkServer.active)
            return;

        if (delayTimer.Update(Time.deltaTime))
        {
            destinyValue = SwitchManager.GetDestinySwitch("FillTheCliffClear");
            fillSwitchValue = SwitchManager.GetSwitch("ArkFillTheHole");
            puzzleSwitchValue = SwitchManager.GetSwitch("RestoreTablet_Done");
        }
    }

    public void UpdateObject()
    {
        // Stays true unless the script sets global allowPortal to false; a null result or missing
        // variable keeps it true.
        var allowPortal = true;

        // Check parameter miniscript.
        if (!string.IsNullOrWhiteSpace(parameterMiniscript))
        {
            var miniscript_result = MiniscriptUtility.RunScript(parameterMiniscript);

            if (miniscript_result != null)
            {
                var variable = miniscript_result.GetGlobalValue("allowPortal");
                if (variable != null && !variable.BoolValue())
                {
                    allowPortal = false;
                }
            }
        }

        if (pitObject)
        {
            // Example: fill true, destiny and puzzle false gives pit off, temp fill on, ark off,
            // temp door on, door off, portal on if allowed.
            pitObject.SetActive(!destinyValue && !fillSwitchValue);
        }
        if (tempFillObject)
        {
            tempFillObject.SetActive(fillSwitchValue && !destinyValue && !puzzleSwitchValue);
        }
        if (arkObject)
        {
            // The ark shows only while all three flags are false.
            arkObject.SetActive(!fillSwitchValue && !destinyValue && !puzzleSwitchValue);
        }
        if (arkshrineTempDoorObject)
        {
            arkshrineTempDoorObject.SetActive(fillSwitchValue && !destinyValue && !puzzleSwitchValue);
        }
        if (arkshrineDoorObject)
        {
            // With destiny true, only the door and the portal (if allowed) stay on.
            arkshrineDoorObject.SetActive((puzzleSwitchValue || destinyValue));
        }
        if (arkshrinePortalObject)
        {
            arkshrinePortalObject.SetActive(allowPortal && (fillSwitchValue || destinyValue));
        }
    }
}
