/// <summary>
/// Tracks how many of one prop have been broken by polling the current run's "{propID}_BROKEN" save
/// int each frame. It refreshes the objective text only when that value changes from the last
/// frame, and completes once it reaches goal. prevVal starts at 0, so a run that already has breaks
/// reports them on the first frame.
/// </summary>
public class QuestCheckMethod_DestroyProp : QuestCheckMethod
{
    public string propID = "PROPID";
    public int goal = 3;
    int prevVal = 0;

    public override void Connect(QuestController controller, IQuest quest)
    {
        base.Connect(controller, quest);
    }

    public override void Disconnect()
    {
        base.Disconnect();
    }

    public override string GetObjectiveString()
    {
        int counter = SaveManager.CurrentRun.GetInt($"{propID}_BROKEN", 0);
        string str = base.GetObjectiveString();
        var loc = new Loc.KeywordValue[3] {
            new Loc.KeywordValue("PROP_NAME", Loc.@_("Prop_" + propID + "_Name")),
            new Loc.KeywordValue("COUNTER", counter.ToString()),
            new Loc.KeywordValue("GOAL", goal.ToString())
        };
        return Loc.Convert(str, loc);
    }

    protected override void OnUpdate()
    {
        base.OnUpdate();

        int counter = SaveManager.CurrentRun.GetInt($"{propID}_BROKEN", 0);
        if (prevVal != counter)
        {
            UpdateObjectiveProgress();

            if (counter >= goal)
            {
                Archive();
            }
        }

        prevVal = counter;
    }
}
