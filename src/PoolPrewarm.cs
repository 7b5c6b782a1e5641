using UnityEngine;

/// <summary>
/// 풀 예열 개수 해석기. 풀 팩토리들(ObjectPoolingFactory/SingleObjectPoolingFactory/UIObjectPoolingFactory)이 공유한다.
/// </summary>
public static class PoolPrewarm
{
    /// <summary>
    /// poolSize: 풀의 최대 상한. prewarmSize: 부팅 시 미리 생성할 개수.
    /// -1이면 플랫폼 자동(PC 50%, 스위치 10%). 0 이상이면 그 개수(poolSize로 상한). 자동일 때 최소 1.
    /// 부족해도 스폰 경로는 이미 "비활성 찾기→최대치 도달 시 강제 재사용"이 있어 안전하다(lazy 생성).
    /// </summary>
    public static int Resolve(int poolSize, int prewarmSize)
    {
        if (poolSize <= 0)
        {
            return 0;
        }

        if (prewarmSize >= 0)
        {
            return Mathf.Clamp(prewarmSize, 0, poolSize);
        }

        // 자동: 스위치 10%, 그 외(PC) 50%, 최소 1
#if UNITY_SWITCH
        float fraction = 0.1f;
#else
        float fraction = 0.5f;
#endif
        return Mathf.Clamp(Mathf.CeilToInt(poolSize * fraction), 1, poolSize);
    }
}
