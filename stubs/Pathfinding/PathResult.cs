// Stand-in for the A* Pathfinding Project's Path, under the name the game uses (PathResult): the
// points of a found path, and the Claim/Release pairs of its users.
using System.Collections.Generic;
using UnityEngine;

public class PathResult
{
    /// <summary>
    /// The path's points from the start to the end; empty when no path was found.
    /// </summary>
    public List<Vector3> vectorPath = new List<Vector3>();

    /// <summary>
    /// Why the search failed, or null.
    /// </summary>
    public string errorLog;

    private readonly HashSet<object> claimers = new HashSet<object>();

    /// <summary>
    /// Marks the path as kept by o (A* would otherwise pool it).
    /// </summary>
    public void Claim(object o)
    {
        if (!claimers.Add(o))
        {
            Debug.LogError("You have already claimed the path with that object (" + o + "). Are you claiming the path with the same object twice?");
        }
    }

    public void Release(object o)
    {
        if (!claimers.Remove(o))
        {
            Debug.LogError("You are releasing a path which is not claimed at all (most likely it has been pooled already). Are you releasing the path with the same object (" + o + ") twice?");
        }
    }
}
