/*
 * Opens the multi-image message box from UIManager with the localized title and the configured
 * image and text prefab arrays, then continues after one frame without waiting for the box to
 * close.
 */
using System.Collections;
using XNode;
using UnityEngine;

[Node.CreateNodeMenu("컷씬 기타/튜토리얼 메시지 박스", 1000)]
public class CutSceneTutorialPanel : CutSceneNode
{
    public LocalizedString titleText = new LocalizedString("TutorialMessageBoxTitle_Greatsword");
    public RectTransform[] tutorialImagePrefabs = new RectTransform[0];
    public RectTransform[] tutorialTextPrefabs = new RectTransform[0];

    [Input(ShowBackingValue.Unconnected, ConnectionType.Multiple, typeConstraint = Node.TypeConstraint.Strict)]
    public CutSceneEmpty from;

    [Output(ShowBackingValue.Never, connectionType = ConnectionType.Override)]
    public CutSceneEmpty to;

    public override IEnumerator DoMicroEvent()
    {
        Debug.Log("Cut Scene : Shake Camera");

        // Both prefab arrays are passed exactly as set on the node and default to empty; the last
        // argument is null.
        UIManager.Instance.GetElement<UI_MessageBox_MultiImageYes>().Open(titleText.ToString(), tutorialImagePrefabs, tutorialTextPrefabs, null);

        yield return null;
    }
    public override CutSceneNode MoveNext()
    {
        var port = GetOutputPort("to").Connection;
        return port?.node as CutSceneNode;
    }
}
