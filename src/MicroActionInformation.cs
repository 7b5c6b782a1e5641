using System;
using UnityEngine;

/// <summary>
/// One extra action of a weapon (e.g. a special attack), as its tooltip lists it: the input that
/// triggers it, an icon, a name and a description.
/// </summary>
[Serializable]
public class MicroActionInformation
{
    public Sprite icon;
    public string inputActionName;
    public LocalizedString name = new LocalizedString();
    public LocalizedString description = new LocalizedString();
}
