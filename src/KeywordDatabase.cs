/*
 * Holds static lookup tables for keyword assets, damage ID assets, and named integer and float
 * constants. Initialize fills them from Resources and Destroy empties them. Convert scans text for
 * <tag=...> markers and replaces each one with a keyword's rich text, or with the name or value a
 * typed tag points to. ResolveTagDisplayText turns a single tag's content into plain text.
 * Constant lookups read either the local tables or the DungeonManager instance's synchronized
 * dictionaries, chosen by a flag, and CONST tags can rescale, round and format the value. Register
 * and Modify let later code add or edit keyword entries once Initialize has built the table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Mirror;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;

public static class KeywordDatabase
{
	/// <summary>
	/// Display settings parsed from the '|' options of a CONST tag. hasDisplayOption becomes true
	/// once any option is accepted, and that switches the default output format.
	/// </summary>
	private struct ConstDisplayOptions
	{
		public float scale;

		public float offset;

		public string format;

		public ConstRoundingMode roundingMode;

		public bool hasDisplayOption;
	}

	/// <summary>
	/// Rounding applied after scale and offset; None leaves the value unchanged.
	/// </summary>
	private enum ConstRoundingMode
	{
		None,
		Round,
		Floor,
		Ceil
	}

	private static Dictionary<string, DamageIdEntity> damageIdDictionary;

	/// <summary>
	/// Keyed by each asset's keyword string exactly as written, so lookups are case-sensitive.
	/// </summary>
	private static Dictionary<string, KeywordEntity> keywordDictionary;

	/// <summary>
	/// Const keys are stored upper-cased. Whole-number JSON values land here and fractional ones in
	/// the float table, so the same key can exist in both tables if files disagree.
	/// </summary>
	private static Dictionary<string, int> constValueDictionary;

	private static Dictionary<string, float> constFloatValueDictionary;

	/// <summary>
	/// Exposes the live table rather than a copy, so writes through it change what later lookups
	/// return.
	/// </summary>
	public static IDictionary<string, int> ConstValueDictionary => constValueDictionary;

	public static IDictionary<string, float> ConstFloatValueDictionary => constFloatValueDictionary;

	/// <summary>
	/// Builds every table from scratch, so a second call drops anything registered since.
	/// GetDamageIdEntity, GetConnecteDetailEntity, Register and Modify use these tables without a
	/// null check, so they require this method to have run first.
	/// </summary>
	public static void Initialize()
	{
		keywordDictionary = new Dictionary<string, KeywordEntity>();
		KeywordEntity[] keywordEntities = Resources.LoadAll<KeywordEntity>("Keyword");
		foreach (KeywordEntity keywordEntity in keywordEntities)
		{
			// Empty keys and repeated keys are logged and skipped, so the first asset loaded with
			// a given keyword wins.
			if (keywordEntity.keyword == "")
			{
				Debug.LogError((object)$"{keywordEntity}에 키가 비어있음");
			}
			else if (keywordDictionary.ContainsKey(keywordEntity.keyword))
			{
				Debug.LogError((object)$"{keywordEntity}에 설정된 키 '{keywordEntity.keyword}'는 이미 쓰이고 있음");
			}
			else
			{
				keywordDictionary.Add(keywordEntity.keyword, keywordEntity);
			}
		}
		damageIdDictionary = new Dictionary<string, DamageIdEntity>();
		DamageIdEntity[] damageIdEntities = Resources.LoadAll<DamageIdEntity>("DamageId");
		foreach (DamageIdEntity damageIdEntity in damageIdEntities)
		{
			// Damage IDs are stored through the indexer, so a repeated id silently keeps the last
			// asset loaded.
			damageIdDictionary[damageIdEntity.id] = damageIdEntity;
		}
		constValueDictionary = new Dictionary<string, int>();
		constFloatValueDictionary = new Dictionary<string, float>();
		TextAsset[] constFiles = Resources.LoadAll<TextAsset>("Const");
		foreach (TextAsset constFile in constFiles)
		{
			try
			{
				// Each file must be a single JSON object. Any exception jumps to the catch, which
				// logs it and skips the rest of that file; properties already stored from the file
				// remain.
				foreach (JProperty constProperty in JObject.Parse(constFile.text).Properties())
				{
					// Keys are upper-cased here and in every lookup, so CONST tags and callers may
					// write them in any case.
					string constKey = constProperty.Name.ToUpperInvariant();
					JToken value = constProperty.Value;
					// The JSON token type decides the table: 5 goes to the int table, while 5.0 or
					// 0.25 go to the float table. Strings, booleans and other types only produce a
					// warning.
					if (value.Type == JTokenType.Integer)
					{
						// A later file with the same key overwrites the earlier value after
						// logging a warning.
						if (constValueDictionary.ContainsKey(constKey))
						{
							Debug.LogWarning((object)("Const 값 '" + constKey + "'가 이미 존재합니다. 덮어씁니다."));
						}
						constValueDictionary[constKey] = value.Value<int>();
					}
					else if (value.Type == JTokenType.Float)
					{
						if (constFloatValueDictionary.ContainsKey(constKey))
						{
							Debug.LogWarning((object)("Const 실수 값 '" + constKey + "'가 이미 존재합니다. 덮어씁니다."));
						}
						constFloatValueDictionary[constKey] = value.Value<float>();
					}
					else
					{
						Debug.LogWarning((object)$"Const 값 '{constKey}'의 타입이 정수 또는 실수가 아닙니다. (타입: {value.Type})");
					}
				}
			}
			catch (Exception ex)
			{
				Debug.LogError((object)("Const 파일 '" + ((UnityEngine.Object)constFile).name + "' 로드 중 오류 발생: " + ex.Message));
			}
		}
		// Runs last, after every table has been created.
		BratavexModAPI.LoadModKeywordDatabase();
	}

	/// <summary>
	/// Drops all tables. Afterwards IsInitialized is false, Convert returns its input unchanged and
	/// GetEntity returns null until Initialize runs again.
	/// </summary>
	public static void Destroy()
	{
		keywordDictionary = null;
		damageIdDictionary = null;
		constValueDictionary = null;
		constFloatValueDictionary = null;
	}

	/// <summary>
	/// Turns CONST tag content of the form KEY|option=value|... into display text. The key is
	/// looked up as an int first, and the float table is tried only when no int exists. Example:
	/// with GOLD = 10, 'gold|div=4|round=floor' gives scale 0.25, then 10 * 0.25 + 0 = 2.5, floored
	/// to 2 and printed with '0.##' as '2'. Returns false for blank content, a blank key or an
	/// unknown key.
	/// </summary>
	private static bool TryBuildConstReplacement(string rawValue, bool useDungeonManager, out string replacement)
	{
		replacement = null;
		if (string.IsNullOrWhiteSpace(rawValue))
		{
			return false;
		}
		string[] tokens = rawValue.Split('|');
		string key = tokens[0].Trim().ToUpperInvariant();
		if (string.IsNullOrEmpty(key))
		{
			return false;
		}
		bool hasIntValue = TryGetConstValue(key, out var constValue, useDungeonManager);
		float constFloatValue = 0f;
		bool hasFloatValue = !hasIntValue && TryGetConstFloatValue(key, out constFloatValue, useDungeonManager);
		if (!hasIntValue && !hasFloatValue)
		{
			return false;
		}
		float baseValue = (hasIntValue ? ((float)constValue) : constFloatValue);
		ConstDisplayOptions option = ParseConstDisplayOptions(tokens);
		// Scale and offset are always computed, but the result is used only when at least one
		// option was accepted.
		float displayValue = baseValue * option.scale + option.offset;
		displayValue = ApplyConstRounding(displayValue, option.roundingMode);
		// With no options, an int prints as is and a float prints with two decimals (1.5 becomes
		// '1.50'). With options but no format, '0.##' drops trailing zeros (2.50 becomes '2.5'). A
		// given format string is passed to float.ToString with the invariant culture.
		if (string.IsNullOrWhiteSpace(option.format))
		{
			if (!option.hasDisplayOption)
			{
				replacement = (hasIntValue ? constValue.ToString(CultureInfo.InvariantCulture) : constFloatValue.ToString("F2", CultureInfo.InvariantCulture));
			}
			else
			{
				replacement = displayValue.ToString("0.##", CultureInfo.InvariantCulture);
			}
		}
		else
		{
			replacement = displayValue.ToString(option.format, CultureInfo.InvariantCulture);
		}
		return true;
	}

	/// <summary>
	/// Reads options from tokens[1] onward, since tokens[0] is the key. Each token splits at its
	/// first '=' only, so values may contain '='. Option names are case-insensitive, tokens without
	/// '=' and unknown names are ignored, and options apply left to right.
	/// </summary>
	private static ConstDisplayOptions ParseConstDisplayOptions(string[] tokens)
	{
		ConstDisplayOptions result = new ConstDisplayOptions
		{
			scale = 1f,
			offset = 0f,
			format = null,
			roundingMode = ConstRoundingMode.None,
			hasDisplayOption = false
		};
		for (int i = 1; i < tokens.Length; i++)
		{
			string token = tokens[i].Trim();
			if (string.IsNullOrEmpty(token))
			{
				continue;
			}
			string[] nameAndValue = token.Split(new char[1] { '=' }, 2);
			if (nameAndValue.Length != 2)
			{
				continue;
			}
			string optionName = nameAndValue[0].Trim().ToUpperInvariant();
			string optionValue = nameAndValue[1].Trim();
			switch (optionName)
			{
			// SCALE replaces the scale outright and discards an earlier DIV: 'div=2|mul=3' ends at
			// 3, while 'mul=3|div=2' ends at 1.5.
			case "SCALE":
			case "MUL":
			case "MULTIPLY":
			{
				if (float.TryParse(optionValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedScale))
				{
					result.scale = parsedScale;
					result.hasDisplayOption = true;
				}
				break;
			}
			// DIV divides the current scale. A zero or unparsable divisor is ignored and does not
			// count as an option.
			case "DIV":
			case "DIVIDE":
			{
				if (float.TryParse(optionValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var divisor) && !Mathf.Approximately(divisor, 0f))
				{
					result.scale /= divisor;
					result.hasDisplayOption = true;
				}
				break;
			}
			// A later OFFSET replaces an earlier one rather than adding to it.
			case "OFFSET":
			case "ADD":
			{
				if (float.TryParse(optionValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedOffset))
				{
					result.offset = parsedOffset;
					result.hasDisplayOption = true;
				}
				break;
			}
			// Any value counts, even an empty one, which then falls back to '0.##' because
			// hasDisplayOption is set. Callers split the whole tag at ':', so a format containing
			// ':' never reaches this point.
			case "FORMAT":
			case "FMT":
			{
				result.format = optionValue;
				result.hasDisplayOption = true;
				break;
			}
			// An unrecognized rounding word yields None but still marks an option as present.
			case "ROUND":
			{
				result.roundingMode = ParseConstRoundingMode(optionValue);
				result.hasDisplayOption = true;
				break;
			}
			}
		}
		return result;
	}

	/// <summary>
	/// Matching ignores case and surrounding spaces; any unlisted word means no rounding.
	/// </summary>
	private static ConstRoundingMode ParseConstRoundingMode(string optionValue)
	{
		switch (optionValue.Trim().ToUpperInvariant())
		{
		case "ROUND":
		case "NEAREST":
			return ConstRoundingMode.Round;
		case "FLOOR":
		case "DOWN":
			return ConstRoundingMode.Floor;
		case "CEIL":
		case "CEILING":
		case "UP":
			return ConstRoundingMode.Ceil;
		default:
			return ConstRoundingMode.None;
		}
	}

	/// <summary>
	/// Mathf.Round sends exact halves to the even neighbour, so 2.5 becomes 2 and 3.5 becomes 4.
	/// </summary>
	private static float ApplyConstRounding(float value, ConstRoundingMode roundingMode)
	{
		return roundingMode switch
		{
			ConstRoundingMode.Round => Mathf.Round(value), 
			ConstRoundingMode.Floor => Mathf.Floor(value), 
			ConstRoundingMode.Ceil => Mathf.Ceil(value), 
			_ => value, 
		};
	}

	/// <summary>
	/// Replaces &lt;tag=...&gt; markers in str and returns the new string. The input comes back
	/// untouched when it is empty or when the keyword table has not been built, even for typed tags
	/// that do not need that table. The lazy pattern ends each tag at its first '&gt;'. The loop
	/// runs at most 100 times, counting both replacements and skipped tags, so any tags beyond that
	/// stay unconverted.
	/// </summary>
	public static string Convert(string str, bool useColor = true, bool useSprite = true, bool useDungeonManager = true)
	{
		if (string.IsNullOrEmpty(str))
		{
			return str;
		}
		if (keywordDictionary == null)
		{
			return str;
		}
		string pattern = "<tag=(.*?)>";
		string converted = str;
		int searchStart = 0;
		Regex regex = new Regex(pattern);
		for (int i = 0; i < 100; i++)
		{
			if (searchStart >= converted.Length)
			{
				break;
			}
			// The search resumes from searchStart, which moves forward only past tags that could
			// not be resolved.
			Match match = regex.Match(converted, searchStart);
			if (!match.Success)
			{
				break;
			}
			string tagReplacement = null;
			// The part before the first ':' is tried as a keyword. The remaining text is read as
			// flags only when the tag contains exactly one ':'.
			string[] keywordParts = match.Groups[1].Value.Split(':');
			KeywordEntity entity = GetEntity(keywordParts[0]);
			if ((UnityEngine.Object)entity != (UnityEngine.Object)null)
			{
				bool keywordUseColor = useColor;
				bool keywordUseSprite = useSprite;
				if (keywordParts.Length == 2)
				{
					// Flags are comma-separated and case-insensitive: 'KEY:nocolor,noicon' drops
					// both the color tag and the icon, for this tag only.
					string[] keywordFlags = keywordParts[1].Split(',');
					foreach (string keywordFlag in keywordFlags)
					{
						if (keywordFlag.ToLowerInvariant() == "nocolor")
						{
							keywordUseColor = false;
						}
						else if (keywordFlag.ToLowerInvariant() == "noicon")
						{
							keywordUseSprite = false;
						}
					}
				}
				// The empty link appears only in play mode and only for entities marked
				// displayDetails; it is keyed by the entity's keyword.
				if (Application.isPlaying && entity.displayDetails)
				{
					tagReplacement = "<link=" + entity.keyword + "></link>" + entity.Convert(keywordUseColor, keywordUseSprite);
				}
				else
				{
					tagReplacement = entity.Convert(keywordUseColor, keywordUseSprite);
				}
			}
			else
			{
				// Typed tags must be exactly TYPE:VALUE with an upper-case type. Anything else
				// that is not a keyword is logged as a warning and left in place.
				string[] tagParts = match.Groups[1].Value.Split(':');
				if (tagParts.Length == 2)
				{
					string tagType = tagParts[0];
					string tagValue = tagParts[1];
					if (tagType == "ITEM")
					{
						// ITEM takes a numeric id. A non-number or unknown id leaves the tag
						// unchanged and logs nothing.
						if (int.TryParse(tagValue, out var itemId))
						{
							ItemEntity itemEntity = ItemDatabase.FindItemById(itemId);
							if ((UnityEngine.Object)itemEntity != (UnityEngine.Object)null)
							{
								tagReplacement = itemEntity.Name;
							}
						}
					}
					else if (tagType == "CATEGORY")
					{
						// A missing category is logged only in play mode.
						ItemCategoryEntity itemCategoryEntity = ItemDatabase.FindItemCategory(tagValue);
						if ((UnityEngine.Object)itemCategoryEntity != (UnityEngine.Object)null)
						{
							tagReplacement = itemCategoryEntity.categoryName.ToString();
						}
						else if (Application.isPlaying)
						{
							Debug.LogError((object)("KeywordDatabase.Convert: 카테고리를 찾을 수 없습니다. 태그: <tag=" + match.Groups[1].Value + ">"));
						}
					}
					else if (tagType == "NPC")
					{
						SocialIDEntity socialIDEntity = SocialIDDatabase.FindByName(tagValue);
						if ((UnityEngine.Object)socialIDEntity != (UnityEngine.Object)null)
						{
							tagReplacement = socialIDEntity.aName.ToString();
						}
					}
					else if (tagType == "TEXT")
					{
						// TEXT replaces the tag with whatever Loc._ returns for the value, unless
						// that result is null.
						tagReplacement = Loc._(tagValue);
					}
					else if (tagType == "CONST")
					{
						// CONST honours useDungeonManager; if the value cannot be built, the tag
						// stays.
						if (TryBuildConstReplacement(tagValue, useDungeonManager, out var replacement))
						{
							tagReplacement = replacement;
						}
					}
					else if (tagType == "WEAPON")
					{
						// WEAPON logs only for a non-numeric value; an unknown numeric id passes
						// silently.
						if (int.TryParse(tagValue, out var weaponId))
						{
							WeaponEntity weaponEntity = WeaponDatabase.FindWeaponById(weaponId);
							if ((UnityEngine.Object)weaponEntity != (UnityEngine.Object)null)
							{
								tagReplacement = weaponEntity.Name;
							}
						}
						else
						{
							Debug.LogError((object)("KeywordDatabase.Convert: WEAPON 값을 찾을 수 없습니다. 태그: <tag=" + match.Groups[1].Value + "> value: " + tagValue));
						}
					}
					else if (tagType == "COSTUME")
					{
						// COSTUME logs whenever no costume matches the id string.
						CostumeEntity costumeEntity = CostumeDatabase.FindCostumeByID(tagValue);
						if ((UnityEngine.Object)costumeEntity != (UnityEngine.Object)null)
						{
							tagReplacement = costumeEntity.aName.ToString();
						}
						else
						{
							Debug.LogError((object)("KeywordDatabase.Convert: COSTUME 값을 찾을 수 없습니다. 태그: <tag=" + match.Groups[1].Value + "> value: " + tagValue));
						}
					}
				}
				else
				{
					Debug.LogWarning((object)("KeywordDatabase.Convert: 키워드 엔티티를 찾을 수 없습니다. 태그: <tag=" + match.Groups[1].Value + ">"));
				}
			}
			// The replacement is spliced in at the match, and the search does not advance, so tags
			// inside the inserted text are expanded on later passes. The 100-pass limit stops text
			// that reproduces its own tag from looping forever.
			if (tagReplacement != null)
			{
				converted = converted.Substring(0, match.Index) + tagReplacement + converted.Substring(match.Index + match.Length);
			}
			else
			{
				// An unresolved tag is kept verbatim and the search moves past it.
				searchStart = match.Index + match.Length;
			}
		}
		return converted;
	}

	/// <summary>
	/// Resolves the inner content of one tag, without '&lt;tag=' and '&gt;', to plain text. A
	/// keyword gives its visual text with no color, icon, link or flags applied, and typed tags
	/// follow the same rules as Convert. Nothing is logged; null comes back for empty input,
	/// unresolved content or any exception, which the catch swallows.
	/// </summary>
	public static string ResolveTagDisplayText(string tagContent)
	{
		if (string.IsNullOrEmpty(tagContent))
		{
			return null;
		}
		try
		{
			string[] tagParts = tagContent.Split(':');
			KeywordEntity entity = GetEntity(tagParts[0]);
			if ((UnityEngine.Object)entity != (UnityEngine.Object)null)
			{
				return entity.GetVisualText();
			}
			if (tagParts.Length == 2)
			{
				string tagType = tagParts[0];
				string tagValue = tagParts[1];
				if (tagType == "ITEM")
				{
					if (int.TryParse(tagValue, out var itemId))
					{
						ItemEntity itemEntity = ItemDatabase.FindItemById(itemId);
						if ((UnityEngine.Object)itemEntity != (UnityEngine.Object)null)
						{
							return itemEntity.Name;
						}
					}
				}
				else if (tagType == "CATEGORY")
				{
					ItemCategoryEntity itemCategoryEntity = ItemDatabase.FindItemCategory(tagValue);
					if ((UnityEngine.Object)itemCategoryEntity != (UnityEngine.Object)null)
					{
						return itemCategoryEntity.categoryName.ToString();
					}
				}
				else if (tagType == "NPC")
				{
					SocialIDEntity socialIDEntity = SocialIDDatabase.FindByName(tagValue);
					if ((UnityEngine.Object)socialIDEntity != (UnityEngine.Object)null)
					{
						return socialIDEntity.aName.ToString();
					}
				}
				else
				{
					if (tagType == "TEXT")
					{
						return Loc._(tagValue);
					}
					if (tagType == "CONST")
					{
						// CONST always reads the DungeonManager values here.
						if (TryBuildConstReplacement(tagValue, useDungeonManager: true, out var replacement))
						{
							return replacement;
						}
					}
					else if (tagType == "WEAPON")
					{
						if (int.TryParse(tagValue, out var weaponId))
						{
							WeaponEntity weaponEntity = WeaponDatabase.FindWeaponById(weaponId);
							if ((UnityEngine.Object)weaponEntity != (UnityEngine.Object)null)
							{
								return weaponEntity.Name;
							}
						}
					}
					else if (tagType == "COSTUME")
					{
						CostumeEntity costumeEntity = CostumeDatabase.FindCostumeByID(tagValue);
						if ((UnityEngine.Object)costumeEntity != (UnityEngine.Object)null)
						{
							return costumeEntity.aName.ToString();
						}
					}
				}
			}
		}
		catch (Exception)
		{
		}
		return null;
	}

	/// <summary>
	/// With useDungeonManager, only the DungeonManager's synchronized dictionary is consulted, with
	/// no fallback to the local table, and the result is false when no instance exists. Otherwise
	/// only the local table is read. The key is upper-cased to match how Initialize stored it.
	/// </summary>
	public static bool TryGetConstValue(string key, out int constValue, bool useDungeonManager = true)
	{
		bool result = false;
		constValue = 0;
		key = key.ToUpperInvariant();
		if (useDungeonManager)
		{
			if ((UnityEngine.Object)DungeonManager.Instance != (UnityEngine.Object)null && ((SyncIDictionary<string, int>)DungeonManager.Instance.constValueDictionary).TryGetValue(key, out var dungeonValue))
			{
				result = true;
				constValue = dungeonValue;
			}
		}
		else if (constValueDictionary != null && constValueDictionary.TryGetValue(key, out var tableValue))
		{
			result = true;
			constValue = tableValue;
		}
		return result;
	}

	/// <summary>
	/// Float counterpart of TryGetConstValue with the same source rules. It never looks in the int
	/// tables, so an integer constant is not found here.
	/// </summary>
	public static bool TryGetConstFloatValue(string key, out float constFloatValue, bool useDungeonManager)
	{
		bool result = false;
		constFloatValue = 0f;
		key = key.ToUpperInvariant();
		if (useDungeonManager)
		{
			if ((UnityEngine.Object)DungeonManager.Instance != (UnityEngine.Object)null && ((SyncIDictionary<string, float>)DungeonManager.Instance.constFloatValueDictionary).TryGetValue(key, out var dungeonValue))
			{
				result = true;
				constFloatValue = dungeonValue;
			}
		}
		else if (constFloatValueDictionary != null && constFloatValueDictionary.TryGetValue(key, out var tableValue))
		{
			result = true;
			constFloatValue = tableValue;
		}
		return result;
	}

	/// <summary>
	/// Returns 0 when the key is missing, which cannot be told apart from a stored 0; use
	/// TryGetConstValue when that difference matters.
	/// </summary>
	public static int GetConstValue(string key, bool useDungeonManager = true)
	{
		key = key.ToUpperInvariant();
		if (useDungeonManager)
		{
			if ((UnityEngine.Object)DungeonManager.Instance != (UnityEngine.Object)null && ((SyncIDictionary<string, int>)DungeonManager.Instance.constValueDictionary).TryGetValue(key, out var dungeonValue))
			{
				return dungeonValue;
			}
		}
		else if (constValueDictionary != null && constValueDictionary.TryGetValue(key, out var tableValue))
		{
			return tableValue;
		}
		return 0;
	}

	/// <summary>
	/// Same as GetConstValue but for the float tables, returning 0f when the key is missing.
	/// </summary>
	public static float GetConstFloatValue(string key, bool useDungeonManager = true)
	{
		key = key.ToUpperInvariant();
		if (useDungeonManager)
		{
			if ((UnityEngine.Object)DungeonManager.Instance != (UnityEngine.Object)null && ((SyncIDictionary<string, float>)DungeonManager.Instance.constFloatValueDictionary).TryGetValue(key, out var dungeonValue))
			{
				return dungeonValue;
			}
		}
		else if (constFloatValueDictionary != null && constFloatValueDictionary.TryGetValue(key, out var tableValue))
		{
			return tableValue;
		}
		return 0f;
	}

	/// <summary>
	/// Returns the entity followed by its connectedDetailEntities, or an empty array when the
	/// exact-case keyword is not registered.
	/// </summary>
	public static KeywordEntity[] GetConnecteDetailEntity(string keyword)
	{
		List<KeywordEntity> entities = new List<KeywordEntity>();
		if (keywordDictionary.ContainsKey(keyword))
		{
			KeywordEntity keywordEntity = keywordDictionary[keyword];
			entities.Add(keywordEntity);
			entities.AddRange(keywordEntity.connectedDetailEntities);
		}
		return entities.ToArray();
	}

	public static bool IsInitialized()
	{
		return keywordDictionary != null;
	}

	/// <summary>
	/// Case-sensitive lookup that returns null when the table is unbuilt or the keyword is missing.
	/// </summary>
	public static KeywordEntity GetEntity(string keyword)
	{
		if (keywordDictionary == null)
		{
			return null;
		}
		if (keywordDictionary.ContainsKey(keyword))
		{
			return keywordDictionary[keyword];
		}
		return null;
	}

	public static DamageIdEntity GetDamageIdEntity(string id)
	{
		if (!damageIdDictionary.TryGetValue(id, out var value))
		{
			return null;
		}
		return value;
	}

	/// <summary>
	/// Adds a keyword only when its key is new. An existing entry is never replaced; callers must
	/// use Modify to change one.
	/// </summary>
	public static void Register(KeywordEntity keyword)
	{
		if ((UnityEngine.Object)keyword == (UnityEngine.Object)null)
		{
			Debug.LogWarning((object)"[BratavexMod] Keyword Register: keyword is null");
		}
		else if (keywordDictionary.ContainsKey(keyword.keyword))
		{
			Debug.LogWarning((object)("[BratavexMod] Keyword Register: keyword " + keyword.keyword + " already exists, use Modify()"));
		}
		else
		{
			keywordDictionary[keyword.keyword] = keyword;
			Debug.Log((object)("[BratavexMod] Keyword registered: " + keyword.keyword));
		}
	}

	/// <summary>
	/// Runs modifier on the registered entity in place, so every later lookup and Convert sees the
	/// change. An exception from modifier is logged and not rethrown, and any edits made before it
	/// stay applied.
	/// </summary>
	public static void Modify(string keyword, Action<KeywordEntity> modifier)
	{
		if (keywordDictionary.TryGetValue(keyword, out var entity))
		{
			try
			{
				modifier(entity);
			}
			catch (Exception ex)
			{
				Debug.LogError((object)$"[{"BratavexMod"}] Keyword Modify {keyword} failed: {ex}");
			}
		}
		else
		{
			Debug.LogWarning((object)("[BratavexMod] Keyword Modify: keyword " + keyword + " not found"));
		}
	}
}
