[System.Serializable]
public class StatDependency {
    /// <summary>
    /// Stats are named by string, so a misspelled name will not match.
    /// </summary>
    public string targetStat;      // 받는 스탯
    public string sourceStat;      // 영향을 주는 스탯
    public float multiplier;       // 영향 정도
    public float threshold;        // 기준 수치
    public int maxBonus;          // 최대 보너스
    public System.Func<int, int, int> customFormula;  // 커스텀 계산식
}
