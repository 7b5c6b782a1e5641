using UnityEngine;
using XNode;

/// <summary>
/// An actor of the playing cutscene, named by its id among the actors its clip lends
/// (ICutSceneWithActors); "PLAYER", when the clip lends none by that id, is the local player.
/// Nodes that act on an actor take it through their cutSceneActor input.
/// </summary>
[Node.CreateNodeMenu("컷씬 배우/컷씬 배우", 1000)]
public class CutSceneActorNode : Node
{
    public string actorID = "PLAYER";

    [Output(ShowBackingValue.Never, ConnectionType.Multiple)]
    public TopdownActorRenderingMetadata actor;

    /// <summary>
    /// The actors and positions of the cutscene being played: the local player's clip, else what
    /// the networked player's object lends (on the server, which plays it).
    /// </summary>
    public static ICutSceneWithActors PlayingScene
    {
        get
        {
            if (CutScenePlayer.Current && CutScenePlayer.Current.CurrentActors != null)
            {
                return CutScenePlayer.Current.CurrentActors;
            }
            var network = NetworkCutScenePlayer.CurrentPlayingServerside;
            return network ? network.GetComponent<ICutSceneWithActors>() : null;
        }
    }

    public override object GetValue(NodePort port)
    {
        var scene = PlayingScene;
        if (scene != null && scene.GetActors() != null)
        {
            foreach (var each in scene.GetActors())
            {
                if (each != null && each.actorID == actorID)
                {
                    return each.obj;
                }
            }
        }
        if (actorID == "PLAYER" && GameCamera.Instance && GameCamera.Instance.Observer)
        {
            return GameCamera.Instance.Observer.GetComponent<TopdownActorRenderingMetadata>();
        }
        return null;
    }
}
