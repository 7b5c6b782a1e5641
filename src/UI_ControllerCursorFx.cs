/*
 * Spawns cursor effects around the selected UI object while a non keyboard-and-mouse scheme is
 * active, reusing a fixed pool round robin. The spawn rate scales with the selected
 * RectTransform's world perimeter, clamped, and each effect goes to a random edge point pushed
 * inward and jittered. With keyboard and mouse, or with no handler, the object is parked far off
 * screen. The corners array is filled before GetPerimeter and GetEdgePosition read it.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UI_ControllerCursorFx : MonoBehaviour
{
	public GameObject fxPrefab;
	public UI_CursorFx[] pooled = new UI_CursorFx[0];
	public Timer fxTimer = new Timer();
	private int poolCount = 0;
	public float edgeInset = 10;        // 테두리 바깥으로 얼마나 들어오게 할지
    public float edgeJitter = 6;        // 가장자리 따라 랜덤 분산
    public float referencePerimeter = 600f; // 기준 둘레(버튼 60×10 같은 크기 기준)
    public float minRateScale = 0.25f;  // 최소 보정 계수
    public float maxRateScale = 4f;     // 최대 보정 계수

    // 중복 할당 방지용 캐시
    private readonly Vector3[] corners = new Vector3[4];

    private void Update()
	{
		// With nothing selected, nothing spawns and the object is not parked.
		if (ControlsChangeHandler.Current && !ControlsChangeHandler.Current.IsUsingKeyboardAndMouse)
		{
			if (EventSystem.current.currentSelectedGameObject)
			{
				var current = EventSystem.current.currentSelectedGameObject;
				transform.position = current.transform.position;

				RectTransform rt = current.transform as RectTransform;
                bool hasRT = rt != null;

				// 코너 구해서 퍼림터 계산
				if (hasRT)
				{
					rt.GetWorldCorners(corners);
				}

				// 버튼 퍼림터에 비례해서 스폰 간격 보정 (둘레가 작으면 더 자주)
				float rateScale = 1f;
                if (hasRT && referencePerimeter > 0.0001f)
                {
                    float perim = GetPerimeter();
                    // A larger perimeter advances the timer faster. Example: a perimeter of 300
                    // against a reference of 600 gives 0.5, so spawns come half as often; anything
                    // above 2400 is clamped to 4.
                    rateScale = Mathf.Clamp(perim / referencePerimeter, minRateScale, maxRateScale);
                }

                if (fxTimer.Update(GameTimeManager.UnscaledDeltaTime * rateScale))
				{
					// pooled must hold at least one entry. poolCount wraps back to 0 after the
					// last entry, so the oldest effect is reused.
					pooled[poolCount].Spawn();
					// Without a RectTransform, the effect goes to a random point within 12 units
					// of the selection.
					pooled[poolCount].transform.position = hasRT ? GetEdgePosition()  : transform.position + Random.insideUnitSphere * 12f;
					pooled[poolCount].transform.eulerAngles = new Vector3(0, 0, Random.Range(0f, 360f));
					poolCount++;
					if (poolCount >= pooled.Length)
						poolCount = 0;
				}
			}
		}
		else
		{
			transform.position = new Vector3(-9999, -999, 0);
		}
	}

	// 월드 코너: 0=BL,1=TL,2=TR,3=BR (컨벤션)
    float GetPerimeter()
	{
        // Sums the four edge lengths between consecutive corners.
        Vector3 BL = corners[0], TL = corners[1], TR = corners[2], BR = corners[3];
        float left = (BR - BL).magnitude;
		float bottom = (TR - BR).magnitude;
		float right = (TL - TR).magnitude;
		float top = (BL - TL).magnitude;
		return left + bottom + right + top;
	}

	Vector3 GetEdgePosition()
    {
        Vector3 BL = corners[0], TL = corners[1], TR = corners[2], BR = corners[3];
        float left = (BR - BL).magnitude;
        float bottom = (TR - BR).magnitude;
        float right = (TL - TR).magnitude;
        float top = (BL - TL).magnitude;
        float perim = left + bottom + right + top;

        // A uniform draw along the perimeter, walked BL→BR→TR→TL→BL, spreads effects evenly by
        // edge length.
        float r = Random.value * perim; // 둘레 대비 비율에 따라 가장자리 고르게 분포
        Vector3 p;
		// Each subtraction goes non-positive on the edge that contains r, and 1 + r/length gives
		// the fraction along it. Example: r 70 on a 100-long edge becomes -30, which gives t 0.7.
		if ((r -= left) <= 0f) p = Vector3.Lerp(BL, BR, 1f + r / left);
        else if ((r -= bottom) <= 0f) p = Vector3.Lerp(BR, TR, 1f + r / bottom);
        else if ((r -= right) <= 0f) p = Vector3.Lerp(TR, TL, 1f + r / right);
        else { r -= top; p = Vector3.Lerp(TL, BL, 1f + r / top); }

        Vector3 center = (BL + TR) * 0.5f;
        float minSide = Mathf.Min(left, bottom);
        // The inset is capped at half the shorter of the first two measured sides. Example: a side
        // 12 long allows at most 6 even when edgeInset is 10.
        float inset = Mathf.Min(edgeInset, minSide * 0.5f);

        // 2) 중심->가장자리 방향 벡터
        Vector3 dirToCenter = center - p;
        // Skips the normalization when the point sits at the centre, where the direction vector is
        // zero.
        if (dirToCenter.sqrMagnitude > 0.0001f)
            p += dirToCenter.normalized * inset;     // ✅ 살짝 안쪽으로

        // 3) 가장자리 따라 임의 분산(선택)
        p += (Vector3)(Random.insideUnitCircle * edgeJitter);

        // Keeps every effect on this object's z plane, whatever the corner depths are.
        p.z = transform.position.z;
        return p;
    }
}
