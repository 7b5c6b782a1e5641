/*
 * Keeps an arrow cursor pinned to the screen edge for each normal, hostile enemy outside the
 * camera view, pointing from that enemy toward the player. Connect subscribes to CombatManager's
 * creature add and remove events and backfills the creatures already present. Each frame Update
 * repositions every cursor. The cursor's visibility only changes when the render timer reports
 * that its interval has passed.
 */
using System.Collections.Generic;
using UnityEngine;

public class UI_EnemyViewer : UIBase, IUIPlayerSettable
{
    public RectTransform contentParent;
    public UI_EnemyViewerElement enemyCursorPrefab;
    
    private PlayerAvatar playerAvatar;
    /// <summary>
    /// Throttles the show or hide decision to the 0.75 s interval, while positions still update
    /// every frame.
    /// </summary>
    private Timer updateRenderTimer = new Timer(0.75f);
    private Dictionary<UnitAvatar, UI_EnemyViewerElement> eachEnemyIcons = new Dictionary<UnitAvatar, UI_EnemyViewerElement>();
    
    private void Update()
    {
        if (!playerAvatar) return;

        bool passRenderTime = updateRenderTimer.Update(Time.deltaTime);
        
        foreach (KeyValuePair<UnitAvatar, UI_EnemyViewerElement> pair in eachEnemyIcons)
        {
            if (pair.Key && pair.Value)
            {
                // Dead or hidden enemies have their cursor moved far out of view rather than
                // deactivated.
                if (pair.Key.IsDead || !pair.Key.ShowEnemyViewerUI)
                {
                    pair.Value.transform.position = new Vector3(-999f, -999f, -999f);
                }
                else
                {
                    Vector3 targetPosition = pair.Key.transform.position;
                    bool render = false;
                    
                    if (GameCamera.Instance)
                    {
                        float orthRadius = GameCamera.Instance.Camera.orthographicSize;
                        // The orthographic size is the half-height of the view, so multiplying by
                        // aspect gives the half-width. For example, a size of 5 at 16:9 gives a
                        // half-width of about 8.89.
                        float radius = orthRadius * GameCamera.Instance.Camera.aspect;
                        Vector3 cameraPos = GameCamera.Instance.transform.position;
                        
                        // Keeps clamped cursors slightly inside the screen edge instead of exactly
                        // on it.
                        Vector2 offset = new Vector2(0.3125f, 0.3125f);
                        
                        Vector3 diff = cameraPos - targetPosition;
                        if (diff.x <= 200f && diff.y <= 200f)
                        {
                            // A cursor becomes renderable only when it is clamped on some axis.
                            // Example: camera at x 0, half-width 8.89, enemy at x 20 gives a
                            // clamped x of 8.89 - 0.3125 ≈ 8.58. Enemies already inside the inset
                            // view keep render false and get no cursor.
                            if (targetPosition.x <= cameraPos.x - radius + offset.x)
                            {
                                render = true;
                                targetPosition.x = cameraPos.x - radius + offset.x;
                            }
                            else if (targetPosition.x >= cameraPos.x + radius - offset.x)
                            {
                                render = true;
                                targetPosition.x = cameraPos.x + radius - offset.x;
                            }

                            if (targetPosition.y <= cameraPos.y - orthRadius + offset.y)
                            {
                                render = true;
                                targetPosition.y = cameraPos.y - orthRadius + offset.y;
                            }
                            else if (targetPosition.y >= cameraPos.y + orthRadius - offset.y)
                            {
                                render = true;
                                targetPosition.y = cameraPos.y + orthRadius - offset.y;
                            }
                        }
                        
                        pair.Value.transform.position = targetPosition;
                        // Rotates only the inner image so the arrow points along the angle between
                        // enemy and player, while the element itself sits at the clamped spot.
                        pair.Value.image.transform.eulerAngles = new Vector3(0, 0, BratavexUtility.GetAngle(pair.Key.transform.position, playerAvatar.transform.position));
                    }
                    else
                    {
                        pair.Value.transform.position = targetPosition;
                    }

                    if (passRenderTime)
                    {
                        // Hides the cursor for enemies whose direct-attack hostility layers do not
                        // include the player's faction layer, even if they are off-screen.
                        if ((pair.Key.GetHostileFactionLayers(EDamageFromType.DirectAttack) & RuntimeFactionManager.Instance.FindFactionLayer(playerAvatar.faction)) == 0)
                        {
                            render = false;
                        }
                        
                        pair.Value.gameObject.SetActive(render);
                    }
                }
            }
        }
    }
    
    public void Connect(GameObject playerObject)
    {
        playerAvatar = playerObject.GetComponent<PlayerAvatar>();
        CombatManager.Instance.OnAddedCreature += HandleCreatureAdded;
        CombatManager.Instance.OnRemovedCreature += HandleCreatureRemoved;
        
        // Creatures spawned before Connect never raised the add event, so they are fed through the
        // same handler here.
        foreach (UnitAvatar eachCreature in CombatManager.Instance.AllCreatures)
        {
            HandleCreatureAdded(eachCreature);
        }
    }
    public void Disconnect()
    {
        playerAvatar = null;
        CombatManager.Instance.OnAddedCreature -= HandleCreatureAdded;
        CombatManager.Instance.OnRemovedCreature -= HandleCreatureRemoved;
        
        foreach (UI_EnemyViewerElement cursor in eachEnemyIcons.Values)
        {
            if (cursor) Destroy(cursor.gameObject);
        }
        eachEnemyIcons.Clear();
    }
    
    private void HandleCreatureAdded(UnitAvatar creature)
    {
        // Only non-player creatures of monster type NORMAL get a cursor; all others are ignored.
        if (creature is PlayerAvatar) return;
        if (creature.monsterType == EMonsterType.NORMAL)
        {
            UI_EnemyViewerElement instance = Instantiate(enemyCursorPrefab, contentParent);
            eachEnemyIcons[creature] = instance;
        }
    }
    private void HandleCreatureRemoved(UnitAvatar creature)
    {
        if (eachEnemyIcons.ContainsKey(creature))
        {
            if (eachEnemyIcons[creature]) Destroy(eachEnemyIcons[creature].gameObject);
            eachEnemyIcons.Remove(creature);
        }
    }
}
