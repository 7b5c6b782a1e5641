/*
 * Base for pooled UI elements. The factory treats an inactive GameObject as free, and IsSpawned
 * reports that same flag. Despawn runs OnDespawn and then Close, and GetParent chooses which UI
 * root the pool lives under.
 */
using UnityEngine;

/// <summary>
/// 풀로 관리되는 UI 오브젝트
/// </summary>
[DisallowMultipleComponent]
public abstract class UI_ObjectPoolable : UIBase
{
    // abstract
    public abstract EUIObjectPoolingParent GetParent();
    public abstract void OnSpawn();
    public abstract void OnDespawn();

    public override bool CanBeSearchedByTypeHash => false;

    public bool IsSpawned => gameObject.activeSelf;

    [Tooltip("풀의 최대 상한. 여기까지만 인스턴스가 늘어나고, 도달하면 기존 것을 강제 재사용한다.")]
    public int poolSize = 10;

    [Tooltip("시작 시 미리 생성(예열)할 개수. -1이면 플랫폼별 자동(PC 50%, 스위치 10%, 최소 1). 0 이상이면 그 개수를 예열한다. 부족하면 poolSize까지 한 개씩 lazy 생성.")]
    public int prewarmSize = -1;

    public void Despawn()
    {
        OnDespawn();
        Close();
    }
}
