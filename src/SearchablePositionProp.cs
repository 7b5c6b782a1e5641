/*
 * Keeps a static registry of every prop that has run Awake, plus a map to its
 * TopdownActorRenderingMetadata, so other code can look props up by searchID. Awake registers a
 * prop before any deactivation and OnDestroy unregisters it. Export and Import save and restore
 * the searchID as XML.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using UnityEngine;

[DisallowMultipleComponent]
public class SearchablePositionProp : MonoBehaviour, IXml
{
	/// <summary>
	/// Filled in Awake order; the lookups return the first match, so with duplicate searchIDs later
	/// props are shadowed.
	/// </summary>
	private static List<SearchablePositionProp> allInstances = new List<SearchablePositionProp>();

	/// <summary>
	/// Only props that have the metadata component at Awake get an entry.
	/// </summary>
	private static Dictionary<SearchablePositionProp, TopdownActorRenderingMetadata> allActors = new Dictionary<SearchablePositionProp, TopdownActorRenderingMetadata>();

	public string searchID = "";

	public bool defaultInactive;

	public static IEnumerable<SearchablePositionProp> AllInstances => allInstances;

	public static TopdownActorRenderingMetadata FindActorByGuid(string instanceID)
	{
		foreach (KeyValuePair<SearchablePositionProp, TopdownActorRenderingMetadata> allActor in allActors)
		{
			// The null check skips entries whose object Unity has already destroyed.
			if (allActor.Key != null && allActor.Key.searchID == instanceID)
			{
				return allActor.Value;
			}
		}
		return null;
	}

	public static SearchablePositionProp FindByGuid(string instanceID)
	{
		foreach (SearchablePositionProp allInstance in allInstances)
		{
			if (allInstance != null && allInstance.searchID == instanceID)
			{
				return allInstance;
			}
		}
		return null;
	}

	public void OnDrawGizmos()
	{
		Gizmos.color = Color.red;
		Gizmos.DrawSphere(transform.position, 0.25f);
	}

	private void Awake()
	{
		allInstances.Add(this);
		TopdownActorRenderingMetadata component = GetComponent<TopdownActorRenderingMetadata>();
		if (component != null)
		{
			allActors.Add(this, component);
		}
		if (defaultInactive)
		{
			// Registration happens first, so props that start inactive can still be found and
			// activated by ID.
			gameObject.SetActive(false);
		}
	}

	private void OnDestroy()
	{
		allInstances.Remove(this);
		if (GetComponent<TopdownActorRenderingMetadata>() != null)
		{
			allActors.Remove(this);
		}
	}

	public XElement Export()
	{
		XElement positionElement = new XElement("searchablePosition");
		positionElement.Add(new XElement("searchID", searchID));
		return positionElement;
	}

	public void Import(XElement element)
	{
		if (element == null)
		{
			return;
		}
		// Expects a parent element that holds a searchablePosition child, as Export's element
		// would be when wrapped; if any part is missing, searchID is left unchanged.
		XElement positionElement = element.Element("searchablePosition");
		if (positionElement != null)
		{
			XElement searchIdElement = positionElement.Element("searchID");
			if (searchIdElement != null)
			{
				searchID = searchIdElement.Value;
			}
		}
	}
}
