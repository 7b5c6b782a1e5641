/*
 * Holds the results of one play session as a flat record: session-wide values first, then four
 * blocks of identical per-player fields for slots 1 to 4. There is no logic, constructor or
 * initializer, so every property keeps its type's default until a caller sets it: id is
 * Guid.Empty, created_at is DateTime.MinValue, and the per-player values and lists start as null.
 * The per-player numbers are nullable while the session values are not, so a slot left unset reads
 * as null rather than zero.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// 戦闘データ送信用構造体
/// </summary>
namespace PelvaRex
{
    /// <summary>
    /// Player data is spread over numbered properties rather than a collection, so adding a
    /// per-player field means adding it to all four slot blocks by hand.
    /// </summary>
    public class AnalyticsEvent_SessionData
    {
        //ID
        public Guid id { get; set; }
        //作成日
        public DateTime created_at { get; set; }
        //プレイの終了状況
        public short end_type { get; set; }
        //ギブアップしたかどうか
        public bool is_giveup { get; set; }
        //プレイ時間を記録
        public float play_time { get; set; }
        //最終ステージ名
        public string stage_name { get; set; }
        //全体の進捗度 例:31.5
        public float total_progress { get; set; }
        //章ID
        public short chapter_id { get; set; }
        //総合プレイ人数
        public short total_players { get; set; }
        //ゲームバージョン
        public int game_version { get; set; }
        //ハードモードのレベル
        public short hard_mode_level { get; set; }
    
        //1P
        public short? player1_level { get; set; }
        public short? player1_death_count { get; set; }
        public int? player1_weapon_id { get; set; }
        public string player1_costume { get; set; }
        public string player1_miracle { get; set; }
        /// <summary>
        /// The three lists have no initializer and are null, not empty, until assigned.
        /// </summary>
        public List<AnalyticsItemData> player1_inventory_snapshot { get; set; }
        public List<AnalyticsDealStats> player1_deal_stats { get; set; }
        public List<AnalyticsFruitData> player1_fruit_skewer { get; set; }
        
        //2P
        public short? player2_level { get; set; }
        /// <summary>
        /// Same layout as slot 1; the four slot blocks must be kept in step when one is edited.
        /// </summary>
        public short? player2_death_count { get; set; }
        public int? player2_weapon_id { get; set; }
        public string player2_costume { get; set; }
        public string player2_miracle { get; set; }
        public List<AnalyticsItemData> player2_inventory_snapshot { get; set; }
        public List<AnalyticsDealStats> player2_deal_stats { get; set; }
        public List<AnalyticsFruitData> player2_fruit_skewer { get; set; }
        
        //3P
        public short? player3_level { get; set; }
        public short? player3_death_count { get; set; }
        public int? player3_weapon_id { get; set; }
        public string player3_costume { get; set; }
        public string player3_miracle { get; set; }
        public List<AnalyticsItemData> player3_inventory_snapshot { get; set; }
        public List<AnalyticsDealStats> player3_deal_stats { get; set; }
        public List<AnalyticsFruitData> player3_fruit_skewer { get; set; }
        
        //4P
        public short? player4_level { get; set; }
        public short? player4_death_count { get; set; }
        public int? player4_weapon_id { get; set; }
        public string player4_costume { get; set; }
        public string player4_miracle { get; set; }
        public List<AnalyticsItemData> player4_inventory_snapshot { get; set; }
        public List<AnalyticsDealStats> player4_deal_stats { get; set; }
        public List<AnalyticsFruitData> player4_fruit_skewer { get; set; }
    }
}
