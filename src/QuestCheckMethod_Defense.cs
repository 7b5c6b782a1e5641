/*
 * Counts one kind of defensive action by the controller's avatar and completes after goal of them.
 * Connect subscribes to the avatar's dodge, guard, parry and counter events, and each handler
 * counts only when its event matches the selected type. Progress lives in memory and fills the
 * COUNTER and GOAL keywords of the objective text.
 */
using UnityEngine;

public class QuestCheckMethod_Defense : QuestCheckMethod
{
    public enum Type
    {
        Dodge,
        Guard,
        PerfectGuard,
        Parry,
        /// <summary>
        /// Block is counted from the avatar's OnCounter event.
        /// </summary>
        Block
    }

    public Type type = Type.Guard;
    public int goal = 5;
    /// <summary>
    /// Kept in memory only, so it starts at zero for each instance.
    /// </summary>
    int counter = 0;

    public override void Connect(QuestController controller, IQuest quest)
    {
        base.Connect(controller, quest);

        controller.Avatar.OnDodge += HandleDodge;
        controller.Avatar.OnGuardSucceeded += HandleGuard;
        controller.Avatar.OnParry += HandleParry;
        controller.Avatar.OnCounter += HandleBlock;
    }

    public override void Disconnect()
    {
        Controller.Avatar.OnDodge -= HandleDodge;
        Controller.Avatar.OnGuardSucceeded -= HandleGuard;
        Controller.Avatar.OnParry -= HandleParry;
        Controller.Avatar.OnCounter -= HandleBlock;

        base.Disconnect();
    }

    public override string GetObjectiveString()
    {
        string str = base.GetObjectiveString();
        var loc = new Loc.KeywordValue[2] {
            new Loc.KeywordValue("COUNTER", counter.ToString()),
            new Loc.KeywordValue("GOAL", goal.ToString())
        };
        // Example: with counter 2 and goal 5 the COUNTER and GOAL keywords become "2" and "5".
        return Loc.Convert(str, loc);
    }

    void HandleGuard(DamageInstance damage, bool perfectGuard)
    {
        // Guard counts only non-perfect guards and PerfectGuard counts only perfect ones, so the
        // two types never count the same event.
        if ((type == Type.Guard && !perfectGuard) ||
            (type == Type.PerfectGuard && perfectGuard))
        {
            counter++;
            // Archive runs before the progress update, so listeners of the update already see
            // IsArchived set.
            if (counter >= goal) Archive();
            UpdateObjectiveProgress();
        }
    }

    void HandleDodge()
    {
        if (type == Type.Dodge)
        {
            counter++;
            if (counter >= goal) Archive();
            UpdateObjectiveProgress();
        }
    }

    void HandleParry(DamageInstance damage)
    {
        if (type == Type.Parry)
        {
            counter++;
            if (counter >= goal) Archive();
            UpdateObjectiveProgress();
        }
    }

    void HandleBlock(DamageInstance damage)
    {
        if (type == Type.Block)
        {
            counter++;
            if (counter >= goal) Archive();
            UpdateObjectiveProgress();
        }
    }
}
