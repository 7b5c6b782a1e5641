/*
 * Builds three name-keyed tables from Resources with one generic loader and answers all lookups
 * through one generic Find. Find returns null for a null or empty name, for an unknown name, and
 * before Initialize or after Destroy.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// NPC identities (Resources/SocialID), role conversations (Resources/RoleGraph) and cutscene
/// graphs (Resources/CutScene), each by asset name.
/// </summary>
public static class SocialIDDatabase
{
    private static Dictionary<string, SocialIDEntity> socialIDs;
    private static Dictionary<string, RoleGraph> roles;
    private static Dictionary<string, CutSceneGraph> cutSceneGraphs;

    public static void Initialize()
    {
        socialIDs = LoadByName<SocialIDEntity>("SocialID");
        roles = LoadByName<RoleGraph>("RoleGraph");
        cutSceneGraphs = LoadByName<CutSceneGraph>("CutScene");
    }

    /// <summary>
    /// Object here is UnityEngine.Object, which supplies the asset name used as the key.
    /// </summary>
    private static Dictionary<string, T> LoadByName<T>(string path) where T : Object
    {
        var result = new Dictionary<string, T>();
        foreach (T asset in Resources.LoadAll<T>(path))
        {
            // The first asset loaded with a name keeps it; later ones with the same name are
            // logged and dropped.
            if (result.ContainsKey(asset.name))
            {
                Debug.LogError(string.Format("{0} 이름 '{1}'는 이미 쓰이고 있음", path, asset.name));
                continue;
            }
            result.Add(asset.name, asset);
        }
        return result;
    }

    public static void Destroy()
    {
        socialIDs = null;
        roles = null;
        cutSceneGraphs = null;
    }

    public static SocialIDEntity FindByName(string name) => Find(socialIDs, name);

    public static RoleGraph FindRoleByName(string name) => Find(roles, name);

    public static CutSceneGraph FindCutSceneGraphByName(string name) => Find(cutSceneGraphs, name);

    private static T Find<T>(Dictionary<string, T> table, string name) where T : Object
    {
        if (table != null && !string.IsNullOrEmpty(name) && table.TryGetValue(name, out T asset))
        {
            return asset;
        }
        return null;
    }
}
