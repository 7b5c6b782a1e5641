/*
 * Shows a timed warning banner for a floor's hard battle mode. On each floor entry a coroutine
 * hosted by UIManager waits for that floor's FloorGenerator to report GenerateSuccess, waits one
 * more second, and opens the HUD with the text of the matching HardBattleData. Opening resets
 * alpha to zero and enters phase -1. From there Update walks the phases: wait, fade in with sound
 * and camera glitch, hold, fade out, then close.
 */
using System;
using System.Collections;
using TMPro;
using UnityEngine;

public class UI_HardBattleWarningHUD : UIBase, IUIPlayerSettable
{
    public TextMeshProUGUI text;
    public Timer fadeInWaitTimer = new Timer(1.5f);
    public Timer fadeOutWaitTimer = new Timer(2f);

    /// <summary>
    /// Phase -1 waits to start, 0 fades in, 1 holds, 2 fades out, and 3 is idle after closing.
    /// </summary>
    int alphaPhase = 0;
    float alpha = 0f;

    public FMODUnity.StudioEventEmitter fadeInSound;

    private void Update()
    {
        if (alphaPhase == -1)
        {
            // The wait timer doesn't advance while any control stack is active, so the warning
            // waits until that stack clears.
            if (UIManager.Instance.CurrentControlStack != null)
                return;

            if (fadeInWaitTimer.Update(Time.deltaTime))
            {
                this.alphaPhase = 0;

                if(fadeInSound)
                {
                    fadeInSound.Play();
                }

                GameCamera.Instance.glitch.Play(2);
            }
        }

        if (alphaPhase == 0)
        {
            // Fades in at 1.5 per second, about 0.67 s from transparent to opaque.
            this.alpha += Time.deltaTime * 1.5f;

            if (this.alpha >= 1f)
            {
                this.alpha = 1f;

                alphaPhase = 1;
            }
        }
        else if (alphaPhase == 1)
        {
            if (fadeOutWaitTimer.Update(Time.deltaTime))
            {
                alphaPhase = 2;
            }
        }
        else if (alphaPhase == 2)
        {
            // Fades out at 0.5 per second, so the fade-out takes two seconds from full alpha.
            this.alpha -= Time.deltaTime * 0.5f;

            if (this.alpha <= 0f)
            {
                this.alpha = 0f;
                alphaPhase = 3;
                Close();
            }
        }

        CanvasGroup.alpha = this.alpha;
    }

    public void Open(string str)
    {
        text.text = KeywordDatabase.Convert(str);
        Open();
    }

    public override void OnOpened()
    {
        base.OnOpened();

        alpha = 0f;
        CanvasGroup.alpha = 0f;
        alphaPhase = -1;
    }

    PlayerAvatar player;

    public void Connect(GameObject playerObject)
    {
        player = playerObject.GetComponent<PlayerAvatar>();
        player.OnEnteredFloorClientside += HandleFloorEntered;
    }

    public void Disconnect()
    {
        player.OnEnteredFloorClientside -= HandleFloorEntered;
        player = null;
    }

    void HandleFloorEntered(string floor)
    {
        // The coroutine runs on UIManager rather than here, so it doesn't depend on this HUD being
        // active.
        UIManager.Instance.StartCoroutine(UpdateFloorDataCoroutine(floor));
    }

    IEnumerator UpdateFloorDataCoroutine(string floor)
    {
        yield return null;

        // generatorが生成されるまで待つ
        FloorGenerator generator = null;

        // Polls once per frame. If no generator ever matches the floor guid and succeeds, the loop
        // keeps waiting.
        while(true)
        {
            foreach (FloorGenerator gen in FloorGenerator.FloorGenerators)
            {
                if (gen && gen.guid == floor)
                {
                    generator = gen;
                    break;
                }
            }

            if (generator && generator.GenerateSuccess)
            {
                break;
            }

            yield return null;
        }

        yield return new WaitForSeconds(1f);

        HardBattleData data = CombatManager.Instance.FindHardBattleData(generator.currentHardBattleMode);
        if (data != null)
        {
            Open(data.text.ToString());
        }
    }
}
