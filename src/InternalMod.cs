using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Mods built into the game: every BratavexModBase subclass in the game's own assembly is created
/// and loaded by Register, before add-ons load. Unregister ends the mod session: it unloads the
/// internal mods and the add-ons and drops every mod API subscription.
/// </summary>
public static class InternalMod
{
    private static readonly List<BratavexModBase> registered = new List<BratavexModBase>();

    public static void Register()
    {
        registered.Clear();
        Type[] types;
        try
        {
            types = typeof(InternalMod).Assembly.GetTypes();
        }
        catch (System.Reflection.ReflectionTypeLoadException e)
        {
            types = Array.FindAll(e.Types, t => t != null);
        }
        foreach (Type type in types)
        {
            if (type.IsAbstract || !typeof(BratavexModBase).IsAssignableFrom(type) || type == typeof(BratavexModBase))
            {
                continue;
            }
            if (type.GetConstructor(Type.EmptyTypes) == null)
            {
                Debug.LogError($"[InternalMod] '{type.Name}'에 매개변수 없는 생성자가 없음");
                continue;
            }

            // One failing mod is logged and the others still load.
            try
            {
                var mod = (BratavexModBase)Activator.CreateInstance(type);
                mod.LoadMod(new BratavexModBase.Metadata
                {
                    modName = type.Name,
                    modVersion = Application.version,
                    modAuthor = "Internal"
                });
                registered.Add(mod);
                Debug.Log($"[InternalMod] 로드: {type.Name}");
            }
            catch (Exception e)
            {
                Debug.LogError($"[InternalMod] '{type.Name}' 로드 실패: {e}");
            }
        }
    }

    public static void Unregister()
    {
        foreach (BratavexModBase mod in registered)
        {
            try
            {
                mod.UnloadMod();
            }
            catch (Exception e)
            {
                Debug.LogError($"[InternalMod] '{mod.metadata.modName}' 언로드 실패: {e}");
            }
        }
        registered.Clear();

        AddOnLoader.UnloadAll();
        BratavexModAPI.ClearAll();
    }
}
