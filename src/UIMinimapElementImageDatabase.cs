/*
 * Loads every AnimationSet under the Resources folder "UIMinimapElementAnimations" into a static
 * map keyed by asset name, so callers can fetch one by name. Initialize must run before
 * FindByName, because the map is null until then and again after Destroy.
 */
using System.Collections.Generic;
using UnityEngine;

public class UIMinimapElementImageDatabase
{
    private static Dictionary<string, AnimationSet> animations;

    public static void Initialize()
    {
        animations = new Dictionary<string, AnimationSet>();

        var clips = Resources.LoadAll<AnimationSet>("UIMinimapElementAnimations");
        foreach(var clip in clips)
        {
            // Two assets with the same name make Add throw, which stops loading partway.
            animations.Add(clip.name, clip);
        }
    }

    public static void Destroy()
    {
        animations = null;
    }

    public static AnimationSet FindByName(string name)
    {
        // An unknown name returns null, but a null name makes ContainsKey throw.
        if(animations.ContainsKey(name))
        {
            return animations[name];
        }

        return null;
    }
}
