/*
 * Declares types nested in the partial UnitAvatar: emoji kinds for sprite overlays, a serializable
 * shield record kept per key with current and maximum amounts, a starting item entry, and a
 * delegate that turns damage into durability damage.
 */
using System;
using UnityEngine;

public partial class UnitAvatar : CombatBehaviour, IRandomID
{
    #region 스프라이트 오버레이

    public enum EEmoji
    {
        Surprise,
        Question,
        Talk,
        ComicSweat,
        Speechless,
    }

    #endregion

    #region 스텟

    #region 보호막

    #region Shield Data Class

    [Serializable]
    public class ShieldData
    {
        public string key;
        public float shield;
        public float maxShield;
    }

    #endregion

    #endregion

    #endregion

    #region 초기 세팅

    [Serializable]
    public class StartingItemData
    {
        public ItemEntity item;
        /// <summary>
        /// The Range attribute limits the Inspector field to 0 to 1, and new entries default to
        /// 0.5.
        /// </summary>
        [Range(0f, 1f)] public float generate = 0.5f;
    }

    #endregion

    #region 이동

    #region 구르기

    public delegate float CalculateDurabilityDamage(float damage);

    #endregion

    #endregion
}
