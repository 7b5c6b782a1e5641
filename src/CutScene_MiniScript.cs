/*
 * Compiles and runs the MiniScript text held in script, sending its output to the Unity log and
 * its errors as warnings. The cut scene continues only after the script finishes. Globals are set
 * through MiniscriptUtility after compiling and before any script code runs.
 */
using System.Collections;
using UnityEngine;
using XNode;
using Miniscript;

public class CutScene_MiniScript : CutSceneNode
{
    [TextArea]
    public string script = "";

    [Input(ShowBackingValue.Unconnected, typeConstraint = Node.TypeConstraint.Strict)]
    public CutSceneEmpty from;

    [Output(ShowBackingValue.Never, connectionType = ConnectionType.Override)]
    public CutSceneEmpty to;

    public override IEnumerator DoMicroEvent()
    {
        // A blank or whitespace-only script ends the node at once.
        if (string.IsNullOrWhiteSpace(script)) yield break;

        Interpreter mscript = new Interpreter();
        mscript.standardOutput = (s) => { Debug.Log("[CutScene_MiniScript] " + s); };
        mscript.errorOutput = (s) => { Debug.LogWarning("[CutScene_MiniScript] " + s); };
        mscript.Reset(script);
        mscript.Compile();

        MiniscriptUtility.SetGlobalVariables(mscript);

        // Each frame runs the interpreter for about 0.01 seconds at most, so a long script is
        // spread over frames instead of stalling one.
        while (!mscript.done)
        {
            //Do a little bit of script execution.
            mscript.RunUntilDone(0.01f);

            //Wait until the next frame to continue.
            if (!mscript.done) yield return null;
        }
    }

    public override CutSceneNode MoveNext()
    {
        var port = GetOutputPort("to").Connection;
        return port?.node as CutSceneNode;
    }
}
