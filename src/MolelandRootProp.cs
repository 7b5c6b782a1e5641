/*
 * At scene start, if the save marks the linked boss as cleared, this swaps sprites and toggles
 * objects; otherwise the scene stays as authored. Start reads the clear flag once, applies every
 * sprite swap in transformDatas, then every active state in objectActiveChangeDatas.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using Mirror;
using WaitUntil = UnityEngine.WaitUntil;
using Color = UnityEngine.Color;
using UnityEngine.Tilemaps;
using UnityEngine.Events;
using UnityEngine.Rendering.Universal;
using FMODUnity;
using FMOD.Studio;
using Task = System.Threading.Tasks.Task;
using Debug = UnityEngine.Debug;
using UnityStatus = UnityEngine.Networking.UnityWebRequest.Result;
using TextMeshProUGUI = TMPro.TextMeshProUGUI;
using Random = UnityEngine.Random;

public class MolelandRootProp : MonoBehaviour
{
    [Serializable]
    public struct ObjectActiveChangeData
    {
        public GameObject gameObject;
        public bool isActive;
    }

    [Serializable]
    public struct TransformData
    {
        public SpriteRenderer renderer;
        public Sprite transformSprite;
    }

    public SocialIDEntity relatedBossSocialID;
        private void Start()
        {
            // The save key is built from the boss asset's object name, so renaming that asset
            // changes which key is read. A missing key reads as 0, which means not cleared.
            if (SaveManager.Current.GetInt($"BossCleared_{relatedBossSocialID.name}", 0) > 0)
            {
                foreach (var item in transformDatas)
                {
                    item.renderer.sprite = item.transformSprite;
                }

                foreach (var item in objectActiveChangeDatas)
                {
                    // isActive is the target state, so an entry can hide an object as well as show
                    // it.
                    item.gameObject.SetActive(item.isActive);
                }
            }
        }

    public List<TransformData> transformDatas = new();
    public List<ObjectActiveChangeData> objectActiveChangeDatas = new();
}
