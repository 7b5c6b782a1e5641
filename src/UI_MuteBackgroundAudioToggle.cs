/*
 * Binds a UI toggle to the stored Volume_MuteBackgroundAudio option. It loads the value on enable
 * without firing the toggle's change event, and saves each new value.
 */
using UnityEngine;
using UnityEngine.UI;

public class UI_MuteBackgroundAudioToggle : MonoBehaviour
{
    public Toggle toggle;

    void OnEnable()
    {
        if (toggle)
        {
            toggle.SetIsOnWithoutNotify(OptionsBinding.Instance.Options.GetBool("Volume_MuteBackgroundAudio", false));
        }
    }

    public void SetListenState(bool value)
    {
        OptionsBinding.Instance.Options.SetBool("Volume_MuteBackgroundAudio", value);
    }
}
