/*
 * Ending screen that freezes the player and, after a timer, plays a staged reveal. The player
 * sprite appears first, then the title, then the return button. Once the reveal is finished, the
 * button can move the player to a chosen floor. Connect must run before the panel opens, because
 * the open and close hooks use the player avatar. OnOpened clears the destination, so SetNextPlace
 * has to be called after opening.
 */
using System.Collections;
using FMODUnity;
using Mirror;
using UnityEngine;
using UnityEngine.UI;

public class UI_FakeGameClear : UIBase, IUIPlayerSettable
{
    public CanvasGroup canvasGroup;
    public RectTransform titleLabel;
    public StudioEventEmitter delayOpenSoundEvent;
    
    private bool delayOpen;
    public Timer delayOpenTimer = new Timer(1f);
    
    [Header("Player Image")]
    public Image playerImage;
    
    [Header("Buttons")]
    public GameObject returnButton;
    
    private string floorName = "Desert_RabbitTownUnderground";
    private string spawnPointId = "FLOORSTARTING";
    private PlayerAvatar playerAvatar;
    private bool isEnd;

    public void Connect(GameObject playerObject)
    {
        playerAvatar = playerObject.GetComponent<PlayerAvatar>();
    }
    public void Disconnect()
    {
        playerAvatar = null;
    }
    public override void OnOpened()
    {
        base.OnOpened();

        SoundManager.Instance.StopBGM();
        
        CombatManager.Instance.PeaceMode = true;
        playerAvatar.CanMove = false;
        // Aims at a point five units below the player, turning them to face down.
        playerAvatar.Aim(playerAvatar.transform.position + Vector3.down * 5f);

        canvasGroup.alpha = 0f;
        delayOpen = false;
        delayOpenTimer.SetTimer(0f);
        
        defaultSelectable = null;
        returnButton.gameObject.SetActive(false);
        titleLabel.gameObject.SetActive(false);
        playerImage.gameObject.SetActive(true);
        
        // Clears the destination each time the panel opens.
        floorName = null;
        spawnPointId = null;
        isEnd = false;
    }

    public void SetNextPlace(string floorName, string spawnPointId)
    {
        this.floorName = floorName;
        this.spawnPointId = spawnPointId;
    }

    public override void OnClosed()
    {
        base.OnClosed();
        
        CombatManager.Instance.PeaceMode = false;
        playerAvatar.CanMove = true;
    }

    private void Update()
    {
        if (!delayOpen)
        {
            // When the timer fires, the reveal coroutine and the sound start once. After that, the
            // canvas fades in at 1 alpha per second.
            if (delayOpenTimer.Update(Time.deltaTime))
            {
                StartCoroutine(GameClearCoroutine());
                if (delayOpenSoundEvent)
                {
                    delayOpenSoundEvent.Play();
                }
                delayOpen = true;
            }
        }
        else
        {
            canvasGroup.alpha += Time.deltaTime;
            if (canvasGroup.alpha >= 1f)
            {
                canvasGroup.alpha = 1f;
            }
        }
    }

    private IEnumerator GameClearCoroutine()
    {
        playerImage.sprite = playerAvatar.TopdownActor.bodyRenderer.sprite;
        // Sizes the image to twice the sprite's preferred size.
        playerImage.rectTransform.sizeDelta = new Vector2(playerImage.preferredWidth, playerImage.preferredHeight) * 2f;

        yield return new WaitForSeconds(1f);
       
        titleLabel.gameObject.SetActive(true);
        
        yield return new WaitForSeconds(1f);
       
        returnButton.gameObject.SetActive(true);
        
        defaultSelectable = returnButton;
        DoControlSelection(returnButton);
        
        // Marks the reveal finished; GoToNextPlace does nothing until this is set.
        isEnd = true;
    }

    public void GoToNextPlace()
    {
        if (!isEnd) return;
        
        // Floor moves are made only on the server; on clients this method does nothing.
        if (!NetworkServer.active) return;

        if (playerAvatar)
        {
            // When the floor name is not found, the move is skipped and an error is logged.
            FloorData data = DungeonManager.Instance.FindFloorByName(floorName);
            if (data != null)
            {
                DungeonManager.Instance.MoveFloor(playerAvatar, data.guid, spawnPointId);
            }
            else
            {
                Debug.LogError($"{floorName} : 장소 찾을 수 없음");
            }
        }
    }
}
