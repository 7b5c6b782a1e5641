using System;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Talking to an NPC: Kenney (his SocialID with its avatar prefab and RoleGraph, data/RoleGraph/Kenney)
/// summoned as the dev command does; the player walks up and presses the interaction key; the
/// conversation panel runs the graph: a line, a choice of answers (icons made at run time whose buttons
/// call them), the line the answer leads to, then the talk ends.
/// </summary>
public class ConversationTests : GameTest
{
    [Fact]
    public void PlayerTalksToAnNpcPicksAnAnswerAndTheTalkEnds()
    {
        StartHost();
        Type("SUMMONNPC Kenney");
        TickUntil(() => UnitAI_NewBasic.FindByName("Kenney"), 60);
        UnitAI_NewBasic kenney = UnitAI_NewBasic.FindByName("Kenney");
        UI_ConversationPanel panel = UIManager.Instance.GetElement<UI_ConversationPanel>();
        UI_EventLetterBox letterBox = UIManager.Instance.GetElement<UI_EventLetterBox>();
        string Saying() => UnityEngine.Object.FindObjectsByType<UI_SpeechBubble>(FindObjectsSortMode.None)
            .SingleOrDefault(b => b.IsSpawned && b.speaker == kenney.transform)?.Context;
        // The interaction key also skips the line being said (first the typing, then the line).
        void SkipUntil(Func<bool> done)
        {
            for (int i = 0; i < 20 && !done(); i++)
            {
                Press("Interactive");
                Tick(5);
            }
        }

        Player.ReqSetPosition(kenney.transform.position + Vector3.down, true);
        Tick(10);
        Press("Interactive");

        Assert.True(panel.IsOpened);
        Assert.Same(Player, kenney.CurrentTalkingAvatar);
        Assert.True(letterBox.IsOpened);
        Assert.Equal(Loc._("NPC_Kenney_Talk_Greeting"), Saying());

        SkipUntil(() => panel.conversationChoicePanel.IsOpened);
        Button[] answers = panel.conversationChoicePanel.contentsZone.GetComponentsInChildren<Button>();
        Assert.Equal(new[] { Loc._("NPC_Kenney_Talk_Choice_Wares"), Loc._("NPC_Kenney_Talk_Choice_Bye") },
            answers.Select(b => b.GetComponent<UI_ConversationChoiceIcon>().nameText.text));
        ExecuteEvents.Execute(answers[1].gameObject, new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left }, ExecuteEvents.pointerClickHandler);
        Tick(2);

        Assert.False(panel.conversationChoicePanel.IsOpened);
        Assert.Equal(Loc._("NPC_Kenney_Talk_Bye"), Saying());
        SkipUntil(() => !panel.IsOpened);

        Assert.False(panel.IsOpened);
        Assert.Null(kenney.CurrentTalkingAvatar);
        Assert.Null(Saying());
        Assert.False(letterBox.IsOpened);
        Assert.Null(UIManager.Instance.CurrentControlStack);
        Assert.Equal(1, SaveManager.CurrentRun.GetInt("TalkCount_Kenney", 0));
        Assert.Empty(errors);
    }
}
