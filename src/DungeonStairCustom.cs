/*
 * Moves a player to a named floor and spawn point chosen in the inspector or loaded from a
 * stairCustom XML element. Awake hooks MoveTo and CheckInteractable onto the required
 * Interactable, and OnDestroy removes them. MoveTo takes one of three paths: with isDemoCheck on,
 * the request goes to the player avatar; otherwise the floor is found by name and the player is
 * moved at once or inside a screen fade-out callback.
 */
using Mirror;
using System.Xml.Linq;
using UnityEngine;

[RequireComponent(typeof(Interactable))]
public class DungeonStairCustom : MonoBehaviour, IXml
{
    public FMODUnity.StudioEventEmitter moveSoundEvent;
    Interactable interactable;

    [Header("with fade")]
    public bool withFade;
    [Header("데모 메시지 활성화")]
    public bool isDemoCheck;

    [Header("계단이 향하는 곳")]
    public string floorName = "Moleland_Station";
    public string spawnPointId = "FLOORSTARTING";
    public float fadeWaitTime = 1.5f;
    public float fadeSpeed = 0.33f;

    private void Awake()
    {
        interactable = GetComponent<Interactable>();
        interactable.OnInteraction += MoveTo;
        interactable.CheckInteractable += CheckInteractable;
    }

    private void OnDestroy()
    {
        interactable.OnInteraction -= MoveTo;
        interactable.CheckInteractable -= CheckInteractable;
    }

    /// <summary>
    /// Interaction is offered only when both the floor name and the spawn point id contain
    /// non-whitespace text.
    /// </summary>
    bool CheckInteractable() => !string.IsNullOrWhiteSpace(floorName) && !string.IsNullOrWhiteSpace(spawnPointId);

    public void MoveTo(GameObject actor)
    {
        if(actor.TryGetComponent(out PlayerAvatar playerAvatar))
        {
            if (!isDemoCheck)
            {
                if (!withFade)
                {
                    FloorData floor = DungeonManager.Instance.FindFloorByName(floorName);
                    if (floor != null)
                    {
                        DungeonManager.Instance.MoveFloor(playerAvatar, floor.guid, spawnPointId);
                        return;
                    }
                    // An unknown floor name only logs an error, and MoveFloor is not called.
                    Debug.LogError($"{floorName} : 장소 찾을 수 없음");
                }
                else
                {
                    // The floor lookup runs in the callback passed to FadeOut, with fadeWaitTime
                    // and fadeSpeed as its timing arguments, so a missing floor is only found
                    // after the fade has started.
                    ScreenFader.Instance.FadeOut(ScreenFader.ScreenType.None, () =>
                    {
                        FloorData floor = DungeonManager.Instance.FindFloorByName(floorName);
                        if (floor != null)
                        {
                            DungeonManager.Instance.MoveFloor(playerAvatar, floor.guid, spawnPointId);
                            return;
                        }
                        Debug.LogError($"{floorName} : 장소 찾을 수 없음");
                    }, true, fadeWaitTime, fadeSpeed, 0f);
                }
            }
            else
            {
                playerAvatar.RequestDemoCheckMoveFloor(floorName, spawnPointId);
                return;
            }
        }
    }
        

    public XElement Export()
    {
        XElement xml = new XElement("stairCustom");
        xml.Add(new XElement("floorName", floorName));
        xml.Add(new XElement("spawnPoint", spawnPointId.Trim() ?? ""));
        return xml;
    }

    public void Import(XElement element)
    {
        XElement xml = element.Element("stairCustom");
        if (xml != null)
        {
            XElement floorNameXml = xml.Element("floorName");
            if (floorNameXml != null)
                this.floorName = floorNameXml.Value;

            // The spawnPoint element must be present, while floorName is optional and keeps its
            // current value when absent.
            this.spawnPointId = xml.Element("spawnPoint").Value.Trim();
        }
    }
}
