using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// The title as a new player meets it: with no language chosen yet it asks for one, a button per language
/// the game has; the one picked is shown at once and kept in the options for the next start.
/// </summary>
public class TitleTests : GameTest
{
    // The title scene from data/Scenes/Title as the start makes it: every object first, then they wake in order.
    static void MakeTitleScene()
    {
        // The maps the scene's PlayerInput holds (the project's input actions; the title needs none of them).
        InputActionAsset actions = ScriptableObject.CreateInstance<InputActionAsset>();
        foreach (string map in new[] { "Player", "Magic_Keyboard", "Magic_Joystick", "UI" })
        {
            actions.AddActionMap(map);
        }
        var made = new List<(GameObject go, bool active)>();
        MakeObjects("Scenes/Title", null, actions, made);
        foreach (var (go, active) in made)
        {
            go.SetActive(active);
        }
    }

    static void MakeObjects(string path, Transform parent, InputActionAsset actions, List<(GameObject go, bool active)> made)
    {
        string folder = Path.Combine(Application.dataPath, path);
        foreach (string file in Directory.GetFiles(folder, "*.json").OrderBy(f => f, StringComparer.Ordinal))
        {
            string name = Path.GetFileNameWithoutExtension(file);
            GameObject prefab = Resources.Load<GameObject>(path + "/" + name);
            foreach (PlayerInput input in prefab.GetComponentsInChildren<PlayerInput>(true))
            {
                input.actions = actions;
            }
            bool active = prefab.activeSelf;
            prefab.SetActive(false);
            GameObject go = UnityEngine.Object.Instantiate(prefab, parent);
            prefab.SetActive(active);
            go.name = prefab.name;
            made.Add((go, active));
            if (Directory.Exists(Path.Combine(folder, name)))
            {
                MakeObjects(path + "/" + name, go.transform, actions, made);
            }
        }
    }

    [Fact]
    public void NewPlayerPicksTheLanguageOnTheTitle()
    {
        // A first start: no options yet, here or in Steam Cloud (other tests' files are put back after).
        string[] files = new[] { SaveData.CommonPath, Environment.GetEnvironmentVariable("GAME_STEAM_CLOUD_DIR") }
            .Where(folder => folder != null).Select(folder => Path.Combine(folder, "Options.xml")).ToArray();
        byte[][] kept = files.Select(f => File.Exists(f) ? File.ReadAllBytes(f) : null).ToArray();
        Array.ForEach(files.Where(File.Exists).ToArray(), File.Delete);
        try
        {
            MakeTitleScene();
            UI_LanguagePanel panel = UnityEngine.Object.FindObjectsOfType<UI_LanguagePanel>(true).Single();
            for (int i = 0; i < 120 && !panel.IsOpened; i++)
            {
                Tick();
            }
            Button[] offered = panel.buttonZone.GetComponentsInChildren<Button>();
            Assert.Equal(LocalizationManager.Instance.Languages.OrderBy(l => l), offered.Select(b => b.GetComponentInChildren<TMPro.TMP_Text>().text).OrderBy(l => l));

            Button korean = offered.Single(b => b.GetComponentInChildren<TMPro.TMP_Text>().text == LocalizationManager.Korean);
            ExecuteEvents.Execute(korean.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler);
            Tick();

            Assert.False(panel.IsOpened);
            Assert.Equal(LocalizationManager.Korean, LocalizationManager.Instance.CurrentLanguage);
            OptionsBinding.Instance.LoadOptions();
            Assert.Equal(LocalizationManager.Korean, OptionsBinding.Instance.Options.GetString("GamePlayLanguage", ""));
            Assert.Empty(errors);
        }
        finally
        {
            for (int i = 0; i < files.Length; i++)
            {
                if (kept[i] != null) File.WriteAllBytes(files[i], kept[i]);
                else if (File.Exists(files[i])) File.Delete(files[i]);
            }
        }
    }
}
