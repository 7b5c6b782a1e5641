/*
 * Runs the title screen's start-up and fade-in. Awake blanks the global light, star and fog
 * sprites, camera background and HUD. Start wires the tree's animator transitions, reconciles
 * Steam Cloud save files with local copies, and opens the first-run panels. It then walks the user
 * through each save conflict and waits for every blocking panel to close before setting
 * screenPhase to 2, which lets the tree leave IDLE. Once TreeGrowAnimation runs, Update raises the
 * light's intensity each frame. It drives every other fade from that value and makes the menu
 * usable at half brightness.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;
using UnityEngine.Rendering.Universal;

public class TitleSceneUIControlnitializer : MonoBehaviour
{
    [Header("Tree")] public Animator2D_SpriteRenderer treeRenderer;
    /// <summary>
    /// Gates all work in Update; only TreeGrowAnimation sets it and nothing clears it.
    /// </summary>
    private bool treeGrowAnimation;
    public GameObject particle;

    [Header("Camera")] public Camera mainCamera;
    public SpriteRenderer starRenderer;
    public SpriteRenderer fogRenderer;

    [Header("UI")] public CanvasGroup hud;
    public CanvasGroup interactableHud;
    /// <summary>
    /// Makes the menu selection and the interactable switch happen once, on the first frame the
    /// light reaches 0.5.
    /// </summary>
    private bool hudInteractable;
    public UIBase defaultPanel;
    public UIBase languagePanel;
    public UIBase dataPanel;
    public UI_CloudSaveComparer cloudSaveComparePanel;

    [Header("Photosensitive Screen")] public UI_EAScreen photosensitiveScreen;
    public string photosensitiveNeverShowAgainKey = "Photosensitive_NeverShowAgain";

    [Header("Background")] public TitleBackgroundChanger backgroundChanger;
    /// <summary>
    /// 0 until Start reaches the panels, 1 once the default panel is open, 2 after every blocking
    /// panel has closed; the tree's IDLE to CHANGE transition polls for 2.
    /// </summary>
    private int screenPhase;

    /// <summary>
    /// Replaced in Awake by the camera's configured color and used as the Lerp target in Update.
    /// </summary>
    private Color defaultCameraBackground = new Color(0, 0, 0, 0);

    /// <summary>
    /// Holds one entry per file that exists both locally and in the cloud with different SaveDate
    /// values; entries whose file contains "TMP" are moved out before the user is prompted.
    /// </summary>
    public List<CloudAndLocalSaveCompare> saveCompareList = new List<CloudAndLocalSaveCompare>();
    
    private void Awake()
    {
        // Everything starts at zero so Update's fade, keyed to the light intensity, begins from
        // fully dark.
        globalLight.intensity = 0;
        starRenderer.color = new Color(1, 1, 1, 0);
        fogRenderer.color = new Color(1, 1, 1, 0);
        // Must be read before the next line overwrites it with black, or the fade target would be
        // lost.
        defaultCameraBackground = mainCamera.backgroundColor;
        mainCamera.backgroundColor = Color.black;
        hud.alpha = 0;
        interactableHud.interactable = false;
    }

    private async UniTaskVoid Start()
    {
        // IDLE waits for screenPhase 2; the CHANGE to CHANGE2 and CHANGE2 to LOOP criteria always
        // pass.
        treeRenderer.SetTransition(new List<FSMTransitionMetadata>()
        {
            new FSMTransitionMetadata("IDLE", "CHANGE",
                new FSMTransitionCriteria(() => { return screenPhase == 2; }), false),
            new FSMTransitionMetadata("CHANGE", "CHANGE2", new FSMTransitionCriteria(() => { return true; }), true),
            new FSMTransitionMetadata("CHANGE2", "LOOP", new FSMTransitionCriteria(() => { return true; }), true),
        });

        // Cloud sync runs only with the SteamManager singleton present, the Steam app initialized
        // and remote storage enabled; otherwise Start goes straight to the panels.
        if (SingletonObject.Find("SteamManager") && HeathenEngineering.SteamworksIntegration.API.App.Initialized &&
            HeathenEngineering.SteamworksIntegration.API.RemoteStorage.Client.IsEnabled)
        {
            var cloudSaveData =
                HeathenEngineering.SteamworksIntegration.API.RemoteStorage.Client
                    .GetFiles(); //클라우드에서 모든 SaveData 파일들을 가져옴
            foreach (var data in cloudSaveData)
            {
                if (data.name == "DEMODAY.sav") continue;

                // The constructor flag is false only for Options.xml.
                SaveData cloudSaveFile = new SaveData(data.name != "Options.xml");
                byte[] saveBytesData = data.Data;
                // This decoded text is what gets written to disk or stored for the compare panel,
                // so the cloud copy is reproduced as UTF-8 text.
                string saveStringData = Encoding.UTF8.GetString(saveBytesData);

                cloudSaveFile.LoadFromString(saveStringData);

                Debug.Log($"[클라우드 동기화] 클라우드에서 세이브 읽어옴 : {data.name}, {cloudSaveFile.GetString("SaveDate", "")}");

                string localPath = Path.Combine(SaveData.CommonPath, data.name);

                // Without a local copy there is nothing to compare, so the cloud text is written
                // out as-is. A failed write is logged and the loop goes on. Options.xml is
                // reloaded so the copied settings take effect now.
                if (!File.Exists(localPath))
                {
                    Debug.Log($"[클라우드 동기화] 로컬 파일이 존재하지 않으므로 클라우드의 파일을 로컬에 생성함");

                    try
                    {
                        File.WriteAllText(localPath, saveStringData, Encoding.UTF8);
                    }
                    catch (Exception e)
                    {
                        Debug.LogError("[클라우드 동기화] 로컬 파일 생성 실패");
                        Debug.LogException(e);
                    }

                    try
                    {
                        //옵션 파일이면 전체 로드
                        if (data.name == "Options.xml")
                        {
                            OptionsBinding.Instance.LoadOptions();
                        }
                    }
                    catch (Exception e)
                    {
                        Debug.LogError("[클라우드 동기화] 옵션 파일 로드 실패");
                        Debug.LogException(e);
                    }
                }
                else
                {
                    //클라우드에도 있고 로컬에도 있는 경우 - 진행 상황 비교
                    try
                    {
                        string localSaveStringData = File.ReadAllText(localPath, Encoding.UTF8);
                        SaveData localSaveFile = new SaveData(data.name != "Options.xml");
                        localSaveFile.LoadFromString(localSaveStringData);

                        Debug.Log(
                            $"[클라우드 동기화] 로컬에서 세이브 읽어옴 : {data.name}, {localSaveFile.GetString("SaveDate", "")}");

                        // "ERROR" marks a missing SaveDate. The file is skipped only when both
                        // copies lack one. If just one lacks it, the dates differ and the file
                        // goes to comparison.
                        string localSaveDate = localSaveFile.GetString("SaveDate", "ERROR");
                        string cloudSaveDate = cloudSaveFile.GetString("SaveDate", "ERROR");
                        if (localSaveDate == "ERROR" && cloudSaveDate == "ERROR")
                        {
                            Debug.LogError("[클라우드 동기화] 두 세이브는 모두 손상됨. 그냥 무시");
                            continue;
                        }

                        //세이브가 둘 다 존재하고 저장 날짜가 다름
                        if (localSaveDate != cloudSaveDate)
                        {
                            // For example "Save1.sav" gives file "Save1" and ext ".sav".
                            var localFile = data.name.Split('.');

                            //옵션 파일이면 비교할 필요 없이 그냥 덮어씌운다.
                            if (data.name == "Options.xml")
                            {
                                Debug.Log("[클라우드 동기화] 옵션 파일은 비교하지 않고 덮어씌움");
                                File.WriteAllText(localPath, saveStringData, Encoding.UTF8);
                                OptionsBinding.Instance.LoadOptions();
                                continue;
                            }

                            //동기화가 필요하다고 창 띄우기
                            saveCompareList.Add(new CloudAndLocalSaveCompare()
                            {
                                file = localFile[0],
                                ext = "." + localFile[1],
                                localSaveDate = localSaveFile.GetString("SaveDate", "ERROR"),
                                cloudSaveDate = cloudSaveFile.GetString("SaveDate", "ERROR"),
                                localPlayerName = localSaveFile.GetString("PlayerName", "ERROR"),
                                cloudPlayerName = cloudSaveFile.GetString("PlayerName", "ERROR"),
                                localRetryCount = localSaveFile.GetInt("DeathCount", -1),
                                cloudRetryCount = cloudSaveFile.GetInt("DeathCount", -1),
                                cloudSaveData = saveStringData //클라우드 텍스트 그대로 저장 후 사용
                            });
                        }
                    }
                    catch (Exception e)
                    {
                        // Covers read, parse and write failures for this file; it is logged and
                        // the next cloud file is processed.
                        Debug.LogError("[클라우드 동기화] 옵션 파일 덮어씌우기 실패");
                        Debug.LogException(e);
                    }
                }
            }
        }

        defaultPanel.Open();
        screenPhase = 1;

        // The photosensitive warning opens only if assigned and its never-show-again option is
        // false.
        if (photosensitiveScreen &&
            !OptionsBinding.Instance.Options.GetBool("Photosensitive_NeverShowAgain", false))
        {
            photosensitiveScreen.Open();
        }

        if (OptionsBinding.Instance)
        {
            // The data agreement panel opens until that option is set, and the language panel
            // opens while GamePlayLanguage is empty.
            if (!OptionsBinding.Instance.Options.GetBool("DataCollectionAgreementInitialized", false))
            {
                dataPanel.Open();
            }

            Debug.Log(OptionsBinding.Instance.Options.GetString("GamePlayLanguage", ""));
            if (string.IsNullOrEmpty(OptionsBinding.Instance.Options.GetString("GamePlayLanguage", "")))
            {
                languagePanel.Open();
            }
        }

        //TMP가 달린 저장 파일은 따로 빼두고 원본 파일의 선택 결과에 맞춰 처리함
        Dictionary<string, CloudAndLocalSaveCompare> tmpCompareList = new Dictionary<string, CloudAndLocalSaveCompare>();
        // Iterates backwards so RemoveAt does not shift an unvisited entry into the current index.
        // TMP entries are keyed so the lookups below can find them by the main entry's FileName.
        for (int i = saveCompareList.Count - 1; i >= 0; i--)
        {
            if (saveCompareList[i].file.Contains("TMP"))
            {
                tmpCompareList.Add(saveCompareList[i].FileName.Replace("TMP", "").Trim(), saveCompareList[i]);
                saveCompareList.RemoveAt(i);
            }
        }

        // Conflicts are shown one at a time, polling every 100 ms until the panel closes before
        // reading the user's choice.
        foreach (CloudAndLocalSaveCompare saveCompare in saveCompareList)
        {
            cloudSaveComparePanel.Open(saveCompare);

            while (cloudSaveComparePanel.IsOpened)
            {
                await UniTask.Delay(100);
            }

            // Choosing cloud passes the same choice to the paired TMP conflict if one exists;
            // otherwise the local TMP file is deleted through SaveManager.
            if (saveCompare.selected == ECloudAndLocalSaveCompare.Cloud)
            {
                if (tmpCompareList.TryGetValue(saveCompare.FileName, out CloudAndLocalSaveCompare tmpCompareData)
                   )
                {
                    tmpCompareData.SelectCloud();
                }
                else
                {
                    SaveManager.DeleteFile(saveCompare.file + "TMP");
                }
            }
            else
            {
                // For file "Save1" and ext ".sav" this is "Save1TMP.sav". The paired TMP conflict
                // follows the local choice only when that file exists on disk.
                string tmpFileName = saveCompare.file + "TMP" + saveCompare.ext;
                if (File.Exists(Path.Combine(SaveData.CommonPath, tmpFileName)) &&
                    tmpCompareList.TryGetValue(saveCompare.FileName, out CloudAndLocalSaveCompare tmpCompareData)
                    )
                {
                    tmpCompareData.SelectLocal();
                }
                else
                {
                    //로컬 tmp은 없지만 클라우드 tmp은 남아있을 수 있으니 이를 덮어쓴다
                    if (HeathenEngineering.SteamworksIntegration.API.RemoteStorage.Client.FileWrite(tmpFileName, " ",
                            Encoding.UTF8))
                    {
                        Debug.Log($"{tmpFileName} 클라우드에 저장 성공");
                    }
                    else
                    {
                        Debug.Log($"{tmpFileName} 클라우드에 저장 실패");
                    }
                }
            }
        }

        // Waits, in 100 ms polls, for all blocking panels to close;
        // SteamInvitation.waitForExternalConnect ends the wait early.
        while (!SteamInvitation.waitForExternalConnect &&
               (languagePanel.IsOpened || dataPanel.IsOpened || cloudSaveComparePanel.IsOpened ||
                (photosensitiveScreen && photosensitiveScreen.IsOpened)))
        {
            await UniTask.Delay(100);
        }

        // Falls back to searching the scene, including inactive objects; Refresh is skipped if
        // none is found.
        if (!backgroundChanger)
        {
            backgroundChanger = FindObjectOfType<TitleBackgroundChanger>(true);
        }

        if (backgroundChanger)
        {
            backgroundChanger.Refresh();
        }

        // Releases the tree from IDLE.
        screenPhase = 2;
    }

    /// <summary>
    /// Awake already uses this light, so it must be assigned in the inspector.
    /// </summary>
    public Light2D globalLight;

    private void Update()
    {
        if (treeGrowAnimation)
        {
            // At 0.5 per second the fade from 0 to 1 takes about 2 seconds, and the menu unlocks
            // about 1 second in.
            globalLight.intensity = globalLight.intensity + Time.deltaTime * 0.5f;
            if (globalLight.intensity >= 1)
            {
                globalLight.intensity = 1;
            }

            //나타날 준비가 되면 메뉴를 활성화해줌
            if (globalLight.intensity >= 0.5f && !hudInteractable)
            {
                defaultPanel.DoControlSelection(defaultPanel.defaultSelectable);
                interactableHud.interactable = true;
                hudInteractable = true;
            }

            starRenderer.color = new Color(1, 1, 1, globalLight.intensity);
            fogRenderer.color = new Color(1, 1, 1, globalLight.intensity);
            // Goes from transparent black at intensity 0 to the captured camera color at 1.
            mainCamera.backgroundColor = Color.Lerp(new Color(0, 0, 0, 0), defaultCameraBackground,
                globalLight.intensity);
            hud.alpha = globalLight.intensity;
        }
    }

    /// <summary>
    /// Entry point that starts the light fade and particles; Update does nothing until it is
    /// called. The tree's grow animation calls it from its frame event.
    /// </summary>
    [AnimatorEvent]
    public void TreeGrowAnimation()
    {
        treeGrowAnimation = true;
        particle.SetActive(true);
    }
}
