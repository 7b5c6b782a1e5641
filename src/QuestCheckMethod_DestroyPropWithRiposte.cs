/*
 * Counts staff riposte prop breaks reported through the avatar's universal battle callback and
 * completes after goal of them. Connect subscribes and Disconnect unsubscribes, using Controller,
 * before the base clears it. The objective text fills PROP_NAME, COUNTER and GOAL, then goes
 * through a second keyword conversion.
 */
using UnityEngine;

public class QuestCheckMethod_DestroyPropWithRiposte : QuestCheckMethod
{
    /// <summary>
    /// Message string matched exactly against the callback; the callback's int parameter is
    /// ignored.
    /// </summary>
    public const string CALLBACK_KEY_DESTORY_PROP_STAFFRIPOSTE = "DESTORY_PROP_STAFFRIPOSTE";

    public string propID = "PROPID";
    public int goal = 3;

    int progressCount = 0;

    public override void Connect(QuestController controller, IQuest quest)
    {
        base.Connect(controller, quest);

        controller.Avatar.OnUniversalBattleCallback += HandleUniversalBattleCallback;
    }

    public override void Disconnect()
    {
        Controller.Avatar.OnUniversalBattleCallback -= HandleUniversalBattleCallback;

        base.Disconnect();
    }

    public override string GetObjectiveString()
    {
        string str = base.GetObjectiveString();
        var loc = new Loc.KeywordValue[3] {
            new Loc.KeywordValue("PROP_NAME", Loc.@_("Prop_" + propID + "_Name")),
            new Loc.KeywordValue("COUNTER", progressCount.ToString()),
            new Loc.KeywordValue("GOAL", goal.ToString())
        };
        // The keyword-filled string goes through KeywordDatabase.Convert again with the flags
        // shown, after the base text already went through it once.
        return KeywordDatabase.Convert(Loc.Convert(str, loc), false, false, true);
    }

    void HandleUniversalBattleCallback(string message, int param)
    {
        if(message == CALLBACK_KEY_DESTORY_PROP_STAFFRIPOSTE)
        {
            AddProgress();
        }
    }

    /// <summary>
    /// 진행도 추가
    /// </summary>
    void AddProgress()
    {
        progressCount++;
        UpdateObjectiveProgress();

        if (progressCount >= goal)
        {
            // Archive is one-shot, so callbacks arriving after the goal still raise the count and
            // refresh the text without firing completion again.
            Archive();
        }
    }
}
