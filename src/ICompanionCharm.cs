/*
 * Level-dependent companion name, icon, description and parameter texts for a charm, plus a
 * chaotic mode switch.
 */
using UnityEngine;

public interface ICompanionCharm
{
    string GetCompanionName(int level);
    Sprite GetCompanionIcon(int level);
    string GetCompanionDescription(int level);
    string GetCompanionParamHeader(int level);
    string GetCompanionParamValue(int level);
    void SetChaoticMode(bool value);
}
