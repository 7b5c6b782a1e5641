using Mirror;
using UnityEngine;

public class NetworkManagerSelector : MonoBehaviour
{
    public GameObject managerPrefabForSteam;
    public GameObject managerPrefabForEditor;

    private void Start()
    {
        // Don't insantiate into the main scene if a NetworkManager already exists here.
        if(NetworkManager.singleton)
        {
            return;
        }

        // Only the Steam prefab is ever spawned here; the editor prefab field is never read.
        Instantiate(managerPrefabForSteam);
    }
}
