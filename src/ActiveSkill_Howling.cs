/*
 * Howling skill settings; starting the magic runs only the base start.
 */
using UnityEngine;
public class ActiveSkill_Howling : ActiveSkill
{
    public GameObject howlingBulletPrefab;
    public float damage = 50;
    public float allyRange = 5; // 시전자 기준 아군 판정 반경
    protected override void OnStartMagic()
    {
        base.OnStartMagic();
    }
}
