/*
 * Hooks this object's Interactable so that a player who interacts loses destructible inventory
 * items and gets the default weapon back when a WeaponControllerSimple is present. The player is
 * then moved to the floor named by floorName, at spawnPointId. Non-player actors are ignored, and
 * a floor that can't be found only logs an error.
 */
using Mirror;
using UnityEngine;

public class TrainingSchoolLeaveDoor : MonoBehaviour
{
    [Header("계단이 향하는 곳")]
    public string floorName = "TheRabbittown";

    public string spawnPointId = "TRAINING_SCHOOL";

    private Interactable interactable;

    private void Awake()
    {
        // An Interactable is needed on this object, or the subscription throws.
        interactable = GetComponent<Interactable>();
        interactable.OnInteraction += MoveTo;
    }

    private void OnDestroy()
    {
        interactable.OnInteraction -= MoveTo;
    }

    public void MoveTo(GameObject actor)
    {
        if(actor.TryGetComponent(out PlayerAvatar player))
        {
            player.Inventory.RemoveDestructibleItems();
            
            var weaponController = player.GetComponent<WeaponControllerSimple>();
            if (weaponController)
            {
                weaponController.EquipWeapon(false, player.localDataStorage.defaultWeapon, false);
            }

            var floor = DungeonManager.Instance.FindFloorByName(floorName);
            if (floor != null)
            {
                DungeonManager.Instance.MoveFloor(player, floor.guid, spawnPointId);
            }
            else
            {
                Debug.LogError("TheRabbittown : 장소 찾을 수 없음");
            }
        }
    }
}
