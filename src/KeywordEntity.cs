/*
 * Defines a keyword asset: its key, color, localized display name, description, icon and related
 * keywords. It builds TextMeshPro rich text from these fields. Before localized text is shown,
 * values gathered from valueConvertObjects are passed with it to Loc.Convert, so one asset can
 * display numbers held by other objects. The Convert methods wrap the display name in a color tag
 * built from textColor and add an icon sprite tag. Name and Context expose the converted name and
 * description.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

[CreateAssetMenu(fileName = "New Keyword", menuName = "Keyword/Keyword")]
[System.Serializable]
public class KeywordEntity : ScriptableObject, ITooltip
{
	/// <summary>
	/// Lookup key used by KeywordDatabase. It must be non-empty and unique, or the database skips
	/// this asset.
	/// </summary>
	public string keyword = "";

	/// <summary>
	/// Returned after this entity by KeywordDatabase.GetConnecteDetailEntity.
	/// </summary>
	public KeywordEntity[] connectedDetailEntities = new KeywordEntity[0];

	public Color textColor = Color.white;

	public LocalizedString visualText = new LocalizedString();

	public LocalizedString detailsOverrideName = new LocalizedString();

	[Header("Display Details")]
	public bool displayDetails;

	public bool needParseValueOnVisualText;

	public bool useDetailsOverrideName;

	[Header("Information")]
	public LocalizedString description = new LocalizedString();

	public LocalizedString detailedValue = new LocalizedString();

	[Header("Information")]
	public Sprite keywordImage;

	public Sprite bigKeywordSprite;

	/// <summary>
	/// Each entry that is a GameObject, a Component or an IKeywordValueConvertible supplies
	/// key/value pairs for placeholders; entries of other types contribute nothing.
	/// </summary>
	public Object[] valueConvertObjects = new Object[0];

	[Header("Resource")]
	public GameObject resourcePrefab;

	/// <summary>
	/// After replacement, '##hash' becomes '#' plus the six-digit hex color; for example, white
	/// gives '&lt;color=#FFFFFF&gt;'.
	/// </summary>
	private static string _color = "<color=##hash>#string</color>";

	private static string _hash = "#hash";

	private static string _string = "#string";

	private static string _sprite = "<sprite=\"Keyword\" name=#SpriteName>";

	private static string _spriteName = "#SpriteName";

	public string Name => Convert();

	public string Context => GetDiscription();

	/// <summary>
	/// A Component target is read through its GameObject's components, so every convertible on that
	/// object counts, not just the one referenced.
	/// </summary>
	private List<Loc.KeywordValue> ExtractKeywords(Object target)
	{
		List<Loc.KeywordValue> keywordValues = new List<Loc.KeywordValue>();
		IEnumerable<IKeywordValueConvertible> enumerable = null;
		if (target is GameObject targetObject)
		{
			enumerable = targetObject.GetComponents<IKeywordValueConvertible>();
		}
		else if (target is Component targetComponent)
		{
			enumerable = targetComponent.GetComponents<IKeywordValueConvertible>();
		}
		else if (target is IKeywordValueConvertible convertible)
		{
			enumerable = new IKeywordValueConvertible[1] { convertible };
		}
		if (enumerable != null)
		{
			foreach (IKeywordValueConvertible valueSource in enumerable)
			{
				foreach (var (key, value) in valueSource.ConvertValue())
				{
					keywordValues.Add(new Loc.KeywordValue(key, value));
				}
			}
		}
		return keywordValues;
	}

	private List<Loc.KeywordValue> ExtractAllKeywords()
	{
		List<Loc.KeywordValue> keywordValues = new List<Loc.KeywordValue>();
		if (valueConvertObjects != null)
		{
			foreach (Object target in valueConvertObjects)
			{
				// Unity's overloaded null check also skips destroyed objects.
				if (target != null)
				{
					keywordValues.AddRange(ExtractKeywords(target));
				}
			}
		}
		return keywordValues;
	}

	/// <summary>
	/// Same as the description text, but Loc.Convert runs with josa false (no Korean particle correction).
	/// </summary>
	public string GetRawDescription()
	{
		List<Loc.KeywordValue> keywordValues = ExtractAllKeywords();
		if (keywordValues.Count > 0)
		{
			return Loc.Convert(description.ToString(), keywordValues, josa: false);
		}
		return description.ToString();
	}

	private string GetDiscription()
	{
		List<Loc.KeywordValue> keywordValues = ExtractAllKeywords();
		if (keywordValues.Count > 0)
		{
			return Loc.Convert(description.ToString(), keywordValues, josa: true);
		}
		return description.ToString();
	}

	public string GetVisualText()
	{
		List<Loc.KeywordValue> keywordValues = ExtractAllKeywords();
		if (keywordValues.Count > 0)
		{
			return Loc.Convert(visualText.ToString(), keywordValues, josa: true);
		}
		return visualText.ToString();
	}

	/// <summary>
	/// The detailed value is appended in a fixed color after a blank line, but only when its
	/// localization key is set. When keywords are given they fill its placeholders; otherwise its
	/// text is used as stored.
	/// </summary>
	public string GetDescription(bool containDetailedValue, Loc.KeywordValue[] keywords)
	{
		if (!containDetailedValue)
		{
			return GetDiscription();
		}
		if (!string.IsNullOrEmpty(detailedValue.key))
		{
			if (keywords != null)
			{
				return GetDiscription() + "\n\n<color=#D9C186FF>" + Loc.Convert(detailedValue.ToString(), keywords) + "</color>";
			}
			return GetDiscription() + "\n\n<color=#D9C186FF>" + detailedValue.ToString() + "</color>";
		}
		return GetDiscription();
	}

	/// <summary>
	/// The hash is replaced before the name is inserted, so text in the name is never mistaken for
	/// the '#hash' marker. When isDetails and useDetailsOverrideName are both set,
	/// detailsOverrideName is shown instead of the visual text.
	/// </summary>
	public string Convert(bool useColor = true, bool useSprite = true, bool isDetails = false)
	{
		StringBuilder stringBuilder = new StringBuilder();
		string displayName = ((isDetails && useDetailsOverrideName) ? detailsOverrideName.ToString() : GetVisualText());
		if (useColor)
		{
			stringBuilder.Append(_color);
			stringBuilder.Replace(_hash, ColorUtility.ToHtmlStringRGB(textColor));
			stringBuilder.Replace(_string, displayName);
		}
		else
		{
			stringBuilder.Append(displayName);
		}
		if (useSprite)
		{
			stringBuilder.Append(GetIcon());
		}
		return stringBuilder.ToString();
	}

	public string Convert_Details(bool useColor = true, bool useSprite = true, bool newLine = false)
	{
		return Convert(useColor, useSprite, isDetails: true) + (newLine ? "\n" : "");
	}

	/// <summary>
	/// Returns an empty string when no image is set; otherwise returns a sprite tag naming the
	/// image in the 'Keyword' sprite asset.
	/// </summary>
	public string GetIcon()
	{
		StringBuilder stringBuilder = new StringBuilder();
		if ((bool)keywordImage)
		{
			stringBuilder.Append(_sprite);
			stringBuilder.Replace(_spriteName, keywordImage.name);
		}
		return stringBuilder.ToString();
	}

	/// <summary>
	/// The icon comes first, then the optional 1em indent, so the indent wraps only the name and
	/// not the icon.
	/// </summary>
	public string Convert_leftIcon(bool useColor = true, bool useIndent = false)
	{
		StringBuilder stringBuilder = new StringBuilder();
		if ((bool)keywordImage)
		{
			stringBuilder.Append(GetIcon());
		}
		if (useIndent)
		{
			stringBuilder.Append("<indent=1em>");
		}
		if (useColor)
		{
			stringBuilder.Append(_color);
			stringBuilder.Replace(_hash, ColorUtility.ToHtmlStringRGB(textColor));
			stringBuilder.Replace(_string, GetVisualText());
		}
		else
		{
			stringBuilder.Append(GetVisualText());
		}
		if (useIndent)
		{
			stringBuilder.Append("</indent>");
		}
		return stringBuilder.ToString();
	}
}
