/*
 * Base component for one quest objective check. A QuestController calls Connect to hand over
 * itself and the quest, and Connect also spawns quest marker UI instances from the prefab. Each
 * frame Update runs the subclass's OnUpdate until the objective is archived. Subclasses either
 * poll in OnUpdate or subscribe to game events in an overridden Connect, call
 * UpdateObjectiveProgress when the shown text should refresh, and call Archive once the goal is
 * reached. Disconnect clears the references and destroys the spawned markers.
 */
using UnityEngine;
using System.Collections.Generic;

public class QuestCheckMethod : MonoBehaviour
{
    public delegate void Objective(QuestCheckMethod target);

    /// <summary>
    /// 퀘스트 진행도 내용(아이템 획득수 등) 등으로 퀘스트창 부분 텍스트가 갱신되어야할 때 호출됨
    /// </summary>
    public event Objective OnProgressUpdated;
    /// <summary>
    /// 퀘스트 완료 조건이 채워졌을 때 호출됨
    /// </summary>
    public event Objective OnArchive;

    public LocalizedString objectiveString = new LocalizedString("QuestObjective_XXXX");

    public string questMarkerFloorName = "";
    public string questMarkerObjectName = "";
    public string[] questMarkerObjectNames = new string[0];

    public GameObject questMarkerUIPrefab;
    private GameObject questMarkerUIInstance = null;
    /// <summary>
    /// Holds the extra markers spawned for questMarkerObjectNames, so Disconnect can destroy them
    /// along with the main instance.
    /// </summary>
    private List<GameObject> questMarkerObjects = new List<GameObject>();
    private float questMarkerOffsetY = 0;

    /// <summary>
    /// 가지고 있는 QuestController 컴포넌트만 전달됨
    /// </summary>
    public QuestController Controller { get; private set; }
    /// <summary>
    /// 소유하고 있는 QuestController에서 관리하는 퀘스트
    /// </summary>
    public IQuest Quest { get; private set; }

    public bool IsArchived { get; private set; }

    /// <summary>
    /// Once archived, OnUpdate is no longer called, so polling subclasses stop checking.
    /// </summary>
    private void Update()
    {
        if (!IsArchived) OnUpdate();
    }

    public virtual void Connect(QuestController controller, IQuest quest)
    {
        Controller = controller;
        Quest = quest;

        // Markers spawn at the observer's position, or at the origin without an observer; the main
        // instance targets questMarkerObjectName and each entry in questMarkerObjectNames gets its
        // own instance.
        if (questMarkerUIPrefab)
        {
            Vector3 cameraPos = GameCamera.Instance && GameCamera.Instance.Observer
                ? GameCamera.Instance.Observer.transform.position
                : Vector3.zero;

            questMarkerUIInstance = Instantiate(questMarkerUIPrefab, cameraPos, Quaternion.identity);
            var marker = questMarkerUIInstance.GetComponent<DestinuQuestProgressionMarker>();
            marker.SetQuest(questMarkerOffsetY, questMarkerFloorName, questMarkerObjectName);
            if (questMarkerObjectNames != null && questMarkerObjectNames.Length > 0)
            {
                foreach (var mN in questMarkerObjectNames)
                {
                    var mIns = Instantiate(questMarkerUIPrefab, cameraPos, Quaternion.identity);
                    var m = mIns.GetComponent<DestinuQuestProgressionMarker>();
                    m.SetQuest(questMarkerOffsetY, questMarkerFloorName, mN);
                    questMarkerObjects.Add(mIns);
                }
            }
        }
    }

    /// <summary>
    /// Subclasses that unsubscribe through Controller must do so before calling this, because it
    /// nulls Controller.
    /// </summary>
    public virtual void Disconnect()
    {
        Controller = null;
        Quest = null;

        if (questMarkerUIInstance)
        {
            Destroy(questMarkerUIInstance);
            questMarkerUIInstance = null;
        }

        foreach (var m in questMarkerObjects)
        {
            Destroy(m);
        }

        questMarkerObjects.Clear();
    }

    public virtual string GetObjectiveString()
    {
        return KeywordDatabase.Convert(objectiveString.ToString(), true, true, true);
    }

    protected virtual void OnUpdate()
    {
    }

    protected void UpdateObjectiveProgress()
    {
        OnProgressUpdated?.Invoke(this);
    }

    /// <summary>
    /// IsArchived makes archiving one-shot, so OnArchive fires at most once however many times a
    /// subclass reaches its goal.
    /// </summary>
    protected void Archive()
    {
        if (IsArchived) return;

        IsArchived = true;
        OnArchive?.Invoke(this);
    }
}
