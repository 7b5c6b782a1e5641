/*
 * Loads localized text tables and font assets, and tracks the current language and the font chosen
 * for each language. Initialize fills the font dictionaries from Resources, reads the base
 * language JSON files from the streaming assets Localization folder, then merges mod files from
 * local subfolders and from installed Workshop items key by key over what is already loaded. It
 * then picks a fallback table (English, else Korean, else the table's first entry), runs the
 * one-time font migration and Steam Deck seeding against device options, and calls LoadLanguage
 * with the saved language, which notifies listeners. GetText, HasKey and GetFontName read this
 * shared state, so Initialize has to run first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using HeathenEngineering.SteamworksIntegration;
using HeathenEngineering.SteamworksIntegration.UI;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class LocalizationManager
{
   private static LocalizationManager instance;

   /// <summary>
   /// Lazily created on first access; after Destroy the next access builds a fresh instance that
   /// holds no tables until Initialize is called again.
   /// </summary>
   public static LocalizationManager Instance {
      get {
         if (instance == null) instance = new LocalizationManager();
         return instance;
      }
   }
   
   /// <summary>
   /// Language codes that have a loaded table, in load order: base files first, then languages
   /// first seen in local mods, then in Workshop items.
   /// </summary>
   public List<string> Languages = new List<string>();
   public Dictionary<string, string> LanguageNames = new Dictionary<string, string>();

   /// <summary>
   /// Maps a language code to its key-to-text table; mod files write into these same dictionaries.
   /// </summary>
   private Dictionary<string, SortedDictionary<string, string>> textTable;
   /// <summary>
   /// Set to the very dictionary stored in textTable for fallbackLanguage, after all mods are
   /// merged, so it already holds mod keys.
   /// </summary>
   private SortedDictionary<string, string> fallbackTextTable;
   public Dictionary<string,TMP_FontAsset> fontAssets = new Dictionary<string, TMP_FontAsset>();
   /// <summary>
   /// Keyed by font name: bundled presets use the part of the asset name before '@', and addon
   /// presets are built from metadata and replace a bundled entry with the same key.
   /// </summary>
   public Dictionary<string, FontMaterials> fontMaterialPresets = new Dictionary<string, FontMaterials>();
   public Dictionary<string, TMP_FontAsset> fontAddons = new Dictionary<string, TMP_FontAsset>();
   /// <summary>
   /// Only addon fonts whose metadata sets supportAllLanguages to false get an entry; a font with
   /// no entry counts as available in every language.
   /// </summary>
   public Dictionary<string, HashSet<string>> fontAddonLanguages = new Dictionary<string, HashSet<string>>();
   public string fallbackLanguage = "";
   public string CurrentLanguage { get; private set; }
   public static bool ValueHasChanged { get; private set; } = false;
   public const string Korean = "ko-KR";
   public const string English = "en-US";
   /// <summary>
   /// Raised by LoadLanguage for a non-empty code and by ChangeFont, so listeners refresh text and
   /// fonts after either.
   /// </summary>
   public event Action<string> OnLanguageChanged;

   /// <summary>
   /// JSON files in any localization folder with these names are not language tables, and all three
   /// loaders skip them.
   /// </summary>
   private static readonly string[] NonLocaleJsonFileNames =
   {
      "glossary",
      "translation_notes"
   };

   public static bool ShouldSkipNonLocaleJsonFile(string fileNameWithoutExtension)
   {
      foreach (var skip in NonLocaleJsonFileNames)
      {
         // The match ignores case, so "Glossary.json" is skipped as well.
         if (string.Equals(fileNameWithoutExtension, skip, StringComparison.OrdinalIgnoreCase))
            return true;
      }
      return false;
   }

   public void Initialize()
   {
      ValueHasChanged = false;
      textTable = new Dictionary<string, SortedDictionary<string, string>>();
      Languages.Clear();
      fontAssets.Clear();
      fontAddonLanguages.Clear();

      // Add bundled font assets
      if (Application.isPlaying)
      {
         foreach (var font in Resources.LoadAll<TMP_FontAsset>("Font"))
         {
            // Bundled font names must be unique, because Add throws on a repeated key and that
            // would stop Initialize.
            fontAssets.Add(font.name, font);
         }
         
         foreach (var materials in Resources.LoadAll<FontMaterials>("Font"))
         {
            // A preset asset named "Body@Style" is stored under "Body"; a name with no '@' is used
            // whole, and two presets with the same prefix make Add throw.
            var nameParts = materials.name.Split('@');
            fontMaterialPresets.Add(nameParts[0], materials);
         }

         // The indexer lets an addon replace a bundled font of the same name, and registering it
         // in fontAssets too makes GetFontName accept it as a known font.
         foreach (var font in Resources.LoadAll<TMP_FontAsset>("AdditionalFont"))
         {
            fontAddons[font.name] = font;
            fontAssets[font.name] = font;
         }

         // Load additional font metadata for per-language availability
         var metadataFiles = Resources.LoadAll<TextAsset>("AdditionalFont");
         // Loaded once and searched by exact name for the outline and shadow presets of every
         // metadata file.
         var addonMaterials = Resources.LoadAll<Material>("AdditionalFont");
         foreach (var metadata in metadataFiles)
         {
            // Each text asset named exactly "metadata" describes one addon font; other text assets
            // in the folder are ignored.
            if (metadata.name != "metadata") continue;
            Dictionary<string, object> meta;
            try
            {
               meta = JsonConvert.DeserializeObject<Dictionary<string, object>>(metadata.text);
            }
            catch (Exception ex)
            {
               // A file that fails to parse is logged and skipped, and the remaining metadata
               // files are still processed.
               Debug.LogError("AdditionalFont metadata.json 파싱 실패: " + ex.Message);
               continue;
            }
            // Metadata without AssetName, or naming a font that was not loaded as an addon, is
            // ignored entirely.
            if (meta == null || !meta.ContainsKey("AssetName")) continue;
            string assetName = meta["AssetName"].ToString();
            if (!fontAddons.TryGetValue(assetName, out TMP_FontAsset addonFont)) continue;

            // Parse language availability (comma-separated codes)
            bool supportsAll = true;
            // The default is true only while the key is absent; a value that bool.TryParse
            // rejects, such as "yes", sets supportsAll to false.
            if (meta.ContainsKey("supportAllLanguages"))
               bool.TryParse(meta["supportAllLanguages"].ToString(), out supportsAll);
            if (!supportsAll)
            {
               // Accept a comma-separated string or a JSON array of language codes
               HashSet<string> langSet = new HashSet<string>();
               object rawLangs;
               // A JSON array arrives as a JArray; any other value is split on commas, trimmed,
               // and empty pieces dropped, so "ko-KR, en-US," gives the set {ko-KR, en-US}.
               if (meta.TryGetValue("containedLanguages", out rawLangs) && rawLangs != null)
               {
                  if (rawLangs is Newtonsoft.Json.Linq.JArray jArr)
                  {
                     foreach (var token in jArr)
                        langSet.Add(token.ToString());
                  }
                  else
                  {
                     // Parse comma-separated mode (e.g. "ko-KR,en-US")
                     var parts = rawLangs.ToString().Split(',');
                     foreach (var p in parts)
                     {
                        string trimmed = p.Trim();
                        if (trimmed.Length > 0)
                           langSet.Add(trimmed);
                     }
                  }
               }
               // Stored even when empty, so an empty set hides the font in every language, unlike
               // a font with no entry at all.
               fontAddonLanguages[assetName] = langSet;
               if (langSet.Count == 0)
               {
                  Debug.LogWarning("추가 폰트 '" + assetName + "': supportAllLanguages=false 이지만 containedLanguages가 비어 어떤 언어에서도 노출되지 않습니다.");
               }
            }

            // Build FontMaterials preset
            var pairs = new List<FontMaterials.Pair>();
            // The Default style uses the font's own material, while Outline and Shadow need a
            // material of that exact name in the addon folder; a name not found simply leaves that
            // style out.
            if (addonFont.material != null)
               pairs.Add(new FontMaterials.Pair { style = "Default", material = addonFont.material });
            if (meta.ContainsKey("PresetMaterials_Outline"))
            {
               string matName = meta["PresetMaterials_Outline"].ToString();
               Material outlineMat = Array.Find(addonMaterials, x => x.name == matName);
               if (outlineMat != null)
                  pairs.Add(new FontMaterials.Pair { style = "Outline", material = outlineMat });
            }
            if (meta.ContainsKey("PresetMaterials_Shadow"))
            {
               string matName = meta["PresetMaterials_Shadow"].ToString();
               Material shadowMat = Array.Find(addonMaterials, x => x.name == matName);
               if (shadowMat != null)
                  pairs.Add(new FontMaterials.Pair { style = "Shadow", material = shadowMat });
            }
            // With no materials at all no preset is created, but the font stays registered and its
            // language restriction above is already recorded.
            if (pairs.Count == 0) continue;

            // Without the key the size is 10; a value int.TryParse rejects sets it to 0, not 10.
            int defaultPointSize = 10;
            if (meta.ContainsKey("DefaultFontPointSize"))
               int.TryParse(meta["DefaultFontPointSize"].ToString(), out defaultPointSize);

            // Created at runtime and not saved as an asset; it replaces any bundled preset with
            // the same key.
            var materialsAsset = ScriptableObject.CreateInstance<FontMaterials>();
            materialsAsset.presets = pairs.ToArray();
            materialsAsset.defaultFontPointSize = defaultPointSize;
            fontMaterialPresets[assetName] = materialsAsset;
         }
      }

      // load language
      var streamingLocales = Path.Combine(Application.streamingAssetsPath, "Localization");
      // Only the top level of the folder is searched, and the file name is the language code, so
      // "en-US.json" becomes "en-US"; mod subfolders are read by LoadLanguageFromLocalMods.
      foreach (var filePath in Directory.EnumerateFiles(streamingLocales, "*.json"))
      {
         var lang = Path.GetFileNameWithoutExtension(filePath);
         // Names starting with "._" are the companion files macOS writes beside copied files, not
         // language tables.
         if (lang.StartsWith("._"))
         {
            continue;
         }
         if (ShouldSkipNonLocaleJsonFile(lang))
            continue;

         Debug.Log("언어 파일 발견 : " + lang);

         var jsonResult = new SortedDictionary<string, string>();
         try
         {
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            using (var sr = new StreamReader(fs))
            {
               var json = sr.ReadToEnd();
               jsonResult =
                  JsonConvert.DeserializeObject<SortedDictionary<string, string>>(json);
            }
         }
         catch (Exception e)
         {
            Debug.LogException(e);
            // A file that throws while reading or parsing, or whose JSON is literally null, leaves
            // jsonResult null, so that language is not listed.
            jsonResult = null;
         }

         if (jsonResult != null)
         {
            Languages.Add(lang);
            textTable[lang] = jsonResult;
         }
      }
      
      // load language from mod workshop
      if (Application.isPlaying)
      {
         // Local mods are merged before Workshop items, so for the same key Workshop text wins
         // over local mod text, and both win over base files; each source has its own try so one
         // failing does not stop the other.
         try
         {
            LoadLanguageFromLocalMods();
         }
         catch (Exception e)
         {
            Debug.LogError("로컬라이징 모드 로딩 실패 : " + e.Message);
         }

         try
         {
            SteamWorkshopLoader steamWorkshopLoader = null;
            // Workshop text is merged only when a SteamManager object carrying a
            // SteamWorkshopLoader exists; otherwise this step is skipped without a log.
            var steamManager = SingletonObject.Find("SteamManager");
            if (steamManager)
            {
               steamWorkshopLoader = steamManager.GetComponent<SteamWorkshopLoader>();
               if (steamWorkshopLoader)
               {
                  LoadLanguageFromWorkshop(steamWorkshopLoader.loadedModList);
               }
            }
         }
         catch (Exception e)
         {
            Debug.LogError("로컬라이징 모드 로딩 실패 : " + e.Message);
         }
      }
      
      
      
      // Chosen after every merge, so a language added only by a mod can become the fallback only
      // when neither English nor Korean loaded.
      if (Languages.Contains(English))
      {
         fallbackTextTable = textTable[English];
         fallbackLanguage = English;
      }
      else if (Languages.Contains(Korean))
      {
         fallbackTextTable = textTable[Korean];
         fallbackLanguage = Korean;
      }
      else
      {
         var first = textTable.First();
         fallbackTextTable = first.Value;
         fallbackLanguage = first.Key;
      }
      
      Debug.Log("Fallback Language : " + fallbackLanguage);

      // 기기 로컬 옵션 스냅샷으로 언어/폰트를 결정한다(클라우드 동기화 후 PC 값에 덮이지 않게 DeviceOptions 사용).
      MigrateFontStoreToDeviceOptions();
      // Runs after the migration, so font choices copied from account options already count as
      // user choices and are not replaced by the seed.
      TrySeedSteamDeckDefaultFont();
      var language = English;
      // Without OptionsBinding, or with a blank saved value, the game starts in English.
      if (OptionsBinding.Instance)
         language = OptionsBinding.Instance.Options.GetString("GamePlayLanguage", "");

      if (string.IsNullOrWhiteSpace(language)) language = English;
      if (!Languages.Contains(language))
      {
         Debug.LogError("언어가 없음 : " + language);
         // An unknown saved language falls back to the first listed one, or to "" when nothing
         // loaded; LoadLanguage with "" sets CurrentLanguage but raises no event.
         if (Languages.Count > 0) language = Languages.First();
         else language = "";
      }
      LoadLanguage(language);
   }

   public void Destroy()
   {
      // Only the static reference is dropped; handlers subscribed to OnLanguageChanged stay
      // attached to the old object.
      instance = null;
   }

   /// <summary>
   /// Addon 폰트가 현재 언어에서 사용 가능한지 확인합니다.
   /// </summary>
   public bool IsAddonFontAvailableForLanguage(string fontName, string language)
   {
      if (!fontAddonLanguages.TryGetValue(fontName, out HashSet<string> langs))
         return true; // No restriction → available for all languages
      return langs.Contains(language);
   }

   /// <summary>
   /// 현재 언어에서 사용 가능한 addon 폰트 목록을 반환합니다.
   /// </summary>
   public List<TMP_FontAsset> GetAddonFontsForLanguage(string language)
   {
      // Fonts come back in the enumeration order of fontAddons, filtered by the current language
      // rules.
      var result = new List<TMP_FontAsset>();
      foreach (var kv in fontAddons)
      {
         if (IsAddonFontAvailableForLanguage(kv.Key, language))
            result.Add(kv.Value);
      }
      return result;
   }

   /// <summary>
   /// Workshop files merge key by key into existing tables, so a later mod overrides earlier text.
   /// As in the local loader, a file that fails to parse or deserializes to null is logged or
   /// skipped and the remaining files still load.
   /// </summary>
   public void LoadLanguageFromWorkshop(List<WorkshopItem> loadedModList)
   {
      foreach (var workshopItem in loadedModList)
      {
         // Items that are not installed, whose folder is missing or that have no Localization
         // subfolder are skipped.
         if (!workshopItem.IsInstalled) continue;
         var folder = workshopItem.FolderPath;
         if (!folder.Exists) continue;
         
         var locPath = Path.Combine(folder.FullName, "Localization");
         if (!Directory.Exists(locPath)) continue;
         
         // Only the top level of each item's Localization folder is read, with the same name
         // filters as the base loader.
         foreach (var filePath in Directory.EnumerateFiles(locPath, "*.json"))
         {
            var lang = Path.GetFileNameWithoutExtension(filePath);
            if (lang.StartsWith("._")) continue;
            if (ShouldSkipNonLocaleJsonFile(lang))
               continue;
            
            Debug.Log("모드 내 언어 파일 발견 : " + lang);

            // The language is listed only after its file has been read into a table.
            try
            {
               using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
               {
                  using (var sr = new StreamReader(fs))
                  {
                     var json = sr.ReadToEnd();
                     var modText = JsonConvert.DeserializeObject<SortedDictionary<string, string>>(json);
                     // The continue leaves both using blocks, so the streams are still closed
                     // before the next file.
                     if (modText == null) continue;
                     if (!Languages.Contains(lang))
                     {
                        Languages.Add(lang);
                     }
                     // The first file seen for a language becomes its table as is; later files
                     // overwrite matching keys and add new ones, so base "#A"="x" plus mod
                     // "#A"="y", "#B"="z" gives "#A"="y", "#B"="z".
                     if (!textTable.ContainsKey(lang))
                     {
                        textTable[lang] = modText;
                     }
                     else
                     {
                        foreach (var kv in modText)
                        {
                           textTable[lang][kv.Key] = kv.Value;
                        }
                     }
                  }
               }
            }
            catch (Exception e)
            {
               Debug.LogError($"모드 언어 파일 로딩 실패 ({filePath}): {e.Message}");
            }
         }
      }
   }

   /// <summary>
   /// Choices are kept per device under "FontName_" plus the code, such as "FontName_ko-KR"; ""
   /// means no choice has been made.
   /// </summary>
   public string GetStoredFontName(string language)
   {
      if (OptionsBinding.Instance == null) return "";
      return OptionsBinding.Instance.DeviceOptions.GetString("FontName_" + language, "");
   }

   public void SetStoredFontName(string language, string fontName)
   {
      if (OptionsBinding.Instance == null) return;
      OptionsBinding.Instance.DeviceOptions.SetString("FontName_" + language, fontName);
   }

   public void ChangeFont(string language, string fontName)
   {
      // The event is raised with the given language even when it is not the current one.
      SetStoredFontName(language, fontName);
      OnLanguageChanged?.Invoke(language);
   }

   /// <summary>
   /// Only records the code and notifies; text is looked up on demand through GetText, and the code
   /// is not checked against Languages.
   /// </summary>
   public void LoadLanguage(string language)
   {
      CurrentLanguage = language;
      if (!string.IsNullOrEmpty(language)) OnLanguageChanged?.Invoke(language);
   }

   public string GetFontName()
   {
      string fontName = "";
      // A failed options read is logged and leaves "" so the localized default font is used.
      try
      {
         fontName = GetStoredFontName(CurrentLanguage);
      }
      catch (Exception e)
      {
         Debug.LogError("Error Loading Font Name from DeviceOptions: " + e.Message);
      }

      // 저장된 폰트가 로드된 애드온인데 현재 언어에서 비활성화 상태라면 기본값으로 fallback
      if (!string.IsNullOrEmpty(fontName))
      {
         // A stored name is kept only if it is a known font and, for an addon, allowed in the
         // current language; "Smooth" stored for ko-KR but restricted to en-US is dropped.
         bool isBundledFont = fontAssets.ContainsKey(fontName);
         bool isAddonFont = fontAddons.ContainsKey(fontName);
         bool isAvailable = !isAddonFont || IsAddonFontAvailableForLanguage(fontName, CurrentLanguage);
         if (!isBundledFont || !isAvailable)
            fontName = "";
      }

      if (string.IsNullOrEmpty(fontName))
      {
         // The default comes from Loc._ with the key "#FontName".
         fontName = Loc._("#FontName");
      }

      return fontName;
   }

   /// <summary>
   /// Steam Deck에서는 애드온 폰트(Smooth 등)를 지원 언어별로 최초 1회 기본 선택으로 시드한다.
   /// 이미 폰트가 저장된 언어와 사용자가 스스로 고른 기본 폰트는 건드리지 않는다.
   /// </summary>
   private void TrySeedSteamDeckDefaultFont()
   {
      // Seeding happens only in play mode, with options present, on a Steam Deck.
      if (!Application.isPlaying || OptionsBinding.Instance == null) return;
      if (!BratavexUtility.IsRunningOnSteamDeck()) return;

      var store = OptionsBinding.Instance.DeviceOptions;
      if (store.GetBool("SteamDeckFontDefaulted", false)) return;
      // The flag is set whether or not a font gets seeded, so it is a one-time step per device:
      // languages added later, or a "Smooth" font installed later, are not seeded.
      store.SetBool("SteamDeckFontDefaulted", true);

      if (fontAddons.ContainsKey("Smooth"))
      {
         foreach (var lang in Languages)
         {
            if (!IsAddonFontAvailableForLanguage("Smooth", lang)) continue;
            if (!string.IsNullOrEmpty(GetStoredFontName(lang))) continue; // 사용자가 직접 고른 폰트는 유지
            SetStoredFontName(lang, "Smooth");
         }
      }
      // Persists the flag together with any seeded names.
      store.Save();
   }
   
   /// <summary>
   /// 폰트 선택이 예전에는 계정 PC `Options`에 저장돼 클라우드로 덮어쓰였음.
   /// 아직 DeviceOptions에 없고, PC에 선택이 있을 때만 한 번 이전한다(클라우드만에 있는 값은 이전하지 않음).
   /// </summary>
   private void MigrateFontStoreToDeviceOptions()
   {
      if (!Application.isPlaying || OptionsBinding.Instance == null) return;

      var pc = OptionsBinding.Instance.Options;
      var store = OptionsBinding.Instance.DeviceOptions;
      if (store.GetBool("FontStoreMigratedToDevice", false)) return;
      // One-time per device; a language that already has a device value keeps it, and only codes
      // in Languages at this point are copied.
      store.SetBool("FontStoreMigratedToDevice", true);

      foreach (var lang in Languages)
      {
         string pcV = pc.GetString("FontName_" + lang, "");
         if (string.IsNullOrEmpty(pcV)) continue;
         if (string.IsNullOrEmpty(store.GetString("FontName_" + lang, "")))
            store.SetString("FontName_" + lang, pcV);
      }
      store.Save();
   }

   public static bool SaveToJson(string[] languages)
   {
      return false;
   }
   
   public void CreateKey(string language, string key, string value)
   {
   }

   public void ChangeText(string language, string key, string newValue)
   {
   }

   /// <summary>
   /// Unlike GetText, an unknown language returns false instead of indexing a missing table.
   /// </summary>
   public bool HasKey(string language, string key)
   {
      if (!textTable.ContainsKey(language)) return false;
      return textTable[language].ContainsKey(key);
   }

   /// <summary>
   /// A null key returns null and "" returns "". A key with text returns it; a key present but
   /// empty takes the fallback table's text, or "####" when the fallback lacks it; a missing key
   /// takes the fallback language's text, else the key itself. So "#Title" with "" in ko-KR and
   /// "Title" in en-US gives "Title".
   /// </summary>
   public string GetText(string language, string key)
   {
      if (key == null) return null;
      else if (key == "") return "";
      
      if (textTable[language].ContainsKey(key))
      {
         if (textTable[language][key] == "")
         {
            if (fallbackTextTable.TryGetValue(key, out var re)) return re;
            else
            {
               return "####";
            }
         }
         return textTable[language][key];
      }
      else
      {
         // With no fallback language chosen yet, a missing key is returned as is.
         if (string.IsNullOrEmpty(fallbackLanguage)) return key;
         if (textTable[fallbackLanguage].TryGetValue(key, out var v))
         {
            return v;
         }
         else return key;
      }
   }

   /// <summary>
   /// Creates the language table when needed but does not add the code to Languages, so the text is
   /// reachable through GetText and HasKey without the language being listed.
   /// </summary>
   public void AddModText(string language, string key, string value)
   {
      if (string.IsNullOrEmpty(language) || string.IsNullOrEmpty(key)) return;
      
      if (!textTable.ContainsKey(language))
      {
         textTable[language] = new SortedDictionary<string, string>();
      }

      textTable[language][key] = value;
   }
   
   public void LoadLanguageFromLocalMods()
   {
      var streamingLocales = Path.Combine(Application.streamingAssetsPath, "Localization");
      if (!Directory.Exists(streamingLocales)) return;

      // Every subfolder at any depth is searched, each with only its own files, while files
      // directly in the base folder are left to Initialize; later folders overwrite earlier ones
      // on the same key.
      var modDirectories = Directory.GetDirectories(streamingLocales, "*", SearchOption.AllDirectories);
      
      foreach (var modDirPath in modDirectories)
      {
         foreach (var filePath in Directory.EnumerateFiles(modDirPath, "*.json"))
         {
            var lang = Path.GetFileNameWithoutExtension(filePath);
            if (lang.StartsWith("._")) continue;
            if (ShouldSkipNonLocaleJsonFile(lang))
               continue;

            Debug.Log("로컬 모드 언어 파일 발견 : " + filePath);

            try
            {
               SortedDictionary<string, string> jsonResult;
               using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
               using (var sr = new StreamReader(fs))
               {
                  var json = sr.ReadToEnd();
                  jsonResult = JsonConvert.DeserializeObject<SortedDictionary<string, string>>(json);
               }

               // A file whose JSON is null is skipped quietly, while read or parse errors are
               // logged per file so the rest still load.
               if (jsonResult != null)
               {
                  if (!Languages.Contains(lang))
                  {
                     Languages.Add(lang);
                  }

                  if (!textTable.ContainsKey(lang))
                  {
                     textTable[lang] = jsonResult;
                  }
                  else
                  {
                     foreach (var kv in jsonResult)
                     {
                        textTable[lang][kv.Key] = kv.Value;
                     }
                  }
               }
            }
            catch (Exception e)
            {
               Debug.LogError($"로컬 모드 언어 파일 로딩 실패 ({filePath}): {e.Message}");
            }
         }
      }
   }
}
