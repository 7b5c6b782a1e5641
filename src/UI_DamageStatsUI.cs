/*
 * Shows a damage breakdown for either the last location or all locations, as one label per damage
 * source plus received and dealt totals. Connect stores the player, whose statistics each tab
 * button reads. Open_AllLocation sets a one-shot flag so that OnOpened shows the all-locations tab
 * instead of the default last-location tab. SetDealState rebuilds the labels from scratch on every
 * tab switch.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

public class UI_DamageStatsUI : UIBase, IUIPlayerSettable
{
    [Header("Deal Label")]
    public RectTransform dealZone;
    public UI_GameOver_DealLabel dealLabelPrefab;
    public List<UI_GameOver_DealLabel> dealLabels = new List<UI_GameOver_DealLabel>();
    public TextMeshProUGUI receivedDamageTitleText;

    public LocalizedString receivedDamageTitle = new LocalizedString("GameResult_ReceivedDamage");
    public LocalizedString receivedDamageTitle_lastLocation = new LocalizedString("GameResult_ReceivedDamage_LastLocation");

    public TextMeshProUGUI totalReceivedDamageTitleText;

    public LocalizedString totalReceivedDamageTitle = new LocalizedString("GameResult_TotalDamageDealt");
    public LocalizedString totalReceivedDamageTitle_lastLocation = new LocalizedString("GameResult_TotalDamageDealt_LastLocation");



    public TextMeshProUGUI receivedDamageValueText;
    public TextMeshProUGUI totalDealDamageValueText;

    PlayerAvatar playerAvatar;

    [Header("TabButtons")]
    public GameObject currentLocationSelected;
    public GameObject allLocationSelected;

    bool isAllLocationRequested = false;

    public void Connect(GameObject playerObject)
    {
        playerAvatar = playerObject.GetComponent<PlayerAvatar>();
    }
    public void Disconnect()
    {
        playerAvatar = null;
    }


    public void Open_AllLocation()
    {
        isAllLocationRequested = true;
        Open();
    }

    public override void OnOpened()
    {
        base.OnOpened();

        // The flag is cleared after use, so a plain Open later shows the last-location tab again.
        if (isAllLocationRequested)
        {
            AllLocationDamageButtonClick();
            isAllLocationRequested = false;
        }
        else
        {
            CurrentLocationDamageButtonClick();
        }
    }

    public override void OnClosed()
    {
        base.OnClosed();
    }

  

    /// <summary>
    /// Destroys every existing label first, so repeated calls never stack labels.
    /// </summary>
    public void SetDealState(Dictionary<DamageKey, float> dealsStatistics, float receivedDamage)
    {
        foreach (var label in dealLabels)
        {
            Destroy(label.gameObject);
        }

        dealLabels.Clear();

        if (dealsStatistics != null)
        {
            if (dealsStatistics.Count > 0)
            {
                // Labels are created in descending order of damage. Each gets its share of the
                // largest value: 200 and 50 give bars of 1.0 and 0.25.
                var ordered = dealsStatistics.ToList().OrderByDescending(x => x.Value);

                float max = dealsStatistics.Values.Max();
                foreach (var dealEntry in ordered)
                {
                    var elementalType = dealEntry.Key.ElementalType;
                    var dealEntityUI = KeywordDatabase.GetDamageIdEntity(dealEntry.Key.Id);
                    var dealLabel = Instantiate(dealLabelPrefab, dealZone);
                    dealLabels.Add(dealLabel);

                    if(dealEntityUI != null)
                    { 
                        dealLabel.Initialize(dealEntityUI.icon, elementalType, dealEntityUI.category, dealEntityUI.aName.ToString(), dealEntry.Value, dealEntry.Value / max);
                    }
                    else
                    {
                        // A damage id with no database entry still gets a label, using the Unknown
                        // category, no icon and the raw id as its name.
                        dealLabel.Initialize(null, elementalType, DamageIdEntity.ECategory.Unknown, dealEntry.Key.Id.ToString(), dealEntry.Value, dealEntry.Value / max);

                    }
                }
            }

            if(totalDealDamageValueText != null)  //혹시몰라 넣음
            {
                float totalDealDamage = dealsStatistics.Values.Sum();
                // The total is the sum of all entries, rounded down to a whole number for display.
                totalDealDamageValueText.text = Mathf.FloorToInt(totalDealDamage).ToString();
            }


            receivedDamageValueText.text = Mathf.FloorToInt(receivedDamage).ToString();
        }
        else
        {
            // A null dictionary, as passed when no player is connected, shows "-" for both totals.
            receivedDamageValueText.text = "-";
            if (totalDealDamageValueText != null)
            {
                totalDealDamageValueText.text = "-";
            }
        }


    }

    public void CurrentLocationDamageButtonClick()
    {
        if(playerAvatar)
        {
            // Copies the player's statistics into a new dictionary before passing them on.
            var dict = playerAvatar.dealsStatistics_LastLocation.ToDictionary(x => x.Key, x => x.Value);
            SetDealState(dict, playerAvatar.receivedDamage_LastLocation);
        }
        else
        {

            SetDealState(null, 0);
        }
        currentLocationSelected.SetActive(true);
        allLocationSelected.SetActive(false);

        // Both titles switch to their last-location variants to match the selected tab.
        receivedDamageTitleText.text = receivedDamageTitle_lastLocation.ToString();
        totalReceivedDamageTitleText.text = totalReceivedDamageTitle_lastLocation.ToString();
    }

    public void AllLocationDamageButtonClick()
    {
        if (playerAvatar)
        {
            var dict = playerAvatar.dealsStatistics.ToDictionary(x => x.Key, x => x.Value);
            SetDealState(dict, playerAvatar.receivedDamage);
        }
        else
        {
            SetDealState(null, 0);
        }

        currentLocationSelected.SetActive(false);
        allLocationSelected.SetActive(true);

        receivedDamageTitleText.text = receivedDamageTitle.ToString();
        totalReceivedDamageTitleText.text = totalReceivedDamageTitle.ToString();
    }
}
