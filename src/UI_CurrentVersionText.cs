/*
 * Logs the app version and the start time at UTC+9 as a banner, then shows the version in the text
 * field.
 */
using System;
using TMPro;
using UnityEngine;

public class UI_CurrentVersionText : MonoBehaviour
{
    public TextMeshProUGUI text;
    private void Start()
    {
        string version = Application.version;

        // Adding 9 hours to UTC gives Korea Standard Time, which has no daylight saving. For
        // example, 15:00 UTC prints as 00:00 the next day.
        DateTime startTimeKST = DateTime.UtcNow.AddHours(9);

        Debug.Log("==================================================");
        Debug.Log("     게임 시작 (Sephiria)");
        Debug.Log($"     버전: {version}");
        Debug.Log($"     실행 시간 (KST): {startTimeKST:yyyy-MM-dd HH:mm}");
        Debug.Log("==================================================");

        text.text = Application.version;
    }
}
