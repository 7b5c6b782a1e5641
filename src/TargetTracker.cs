/*
 * Drives an orthographic 2D camera that eases toward a followed Transform in every LateUpdate. The
 * follow point can be a timed temporary target, a weighted point between Target and a second
 * Transform or point, a locked position, or a point clamped into the highest enabled boundary
 * layer. That point is eased into CurrentTargetPosition. The mouse-driven global offset, a
 * CameraBlend override and the summed shake offsets are then added before the transform is
 * written. Zoom comes from a timed SetZoom lerp, dual-target auto zoom, or the blend target's
 * size. Most public setters just store state and restart timers that LateUpdate consumes.
 */
using UnityEngine;
using UnityEngine.InputSystem;

[RequireComponent(typeof(Camera))]
public class TargetTracker : MonoBehaviour
{
    #region Variables
    /// <summary>
    /// Written into the camera's z after all XY work, so the camera always sits at this depth.
    /// </summary>
    public float zOffset = -10f;
    /// <summary>
    /// Blend phase: None applies any assigned blendTarget directly, Set eases toward it, and Reset
    /// eases back to the tracked view and then drops it.
    /// </summary>
    private enum ECameraBlendingType
    {
        None = 0,
        Set,
        Reset,
    }

    public Transform Target { get; private set; }
    /// <summary>
    /// The smoothed follow point before the global offset, blend and shake are added. LateUpdate
    /// moves it a fraction of the remaining gap each frame.
    /// </summary>
    public Vector3 CurrentTargetPosition { get; private set; }

    [Header("Temp Target")]
    private bool tempTargetFollowing = false;
    /// <summary>
    /// Counts the temp-follow duration. When Update reports expiry, LateUpdate restores prevTarget.
    /// </summary>
    private Timer tempTargetTimer = new Timer();
    private Vector3 tempOffset = Vector3.zero;
    private Transform tempTarget, prevTarget;
    private float tempTargetCameraMoveSpeedMultiplier = 1f;

    [Header("Dual Target")]
    private bool dualTargetFollowing = false;
    private Transform secondTarget;
    private bool useSecondPosition = false;
    private Vector3 secondPosition = Vector3.zero;
    private bool dualAutoZoom = false;
    /// <summary>
    /// Converts dualZoomMarginPixels to world units: the default 32 px / 16 gives 2 units of
    /// padding.
    /// </summary>
    private const float PixelsPerUnit = 16f;
    /// <summary>
    /// 0 keeps the camera on Target and 1 keeps it on the second point. Every setter clamps it to
    /// 0..1.
    /// </summary>
    private float dualTargetWeight = 0.5f;
    private float dualZoomMarginPixels = 32f;
    private float dualFollowSpeed = 4f;

    [Header("LockPosition")]
    private bool turnOnLockPosition = false;
    private Vector2 lockedPosition;

    [Header("Boundary Restriction")]
    private bool[] turnOnBoundaryRestriction = new bool[MaxBoundaryLayers] { false, false, false, false };
    private const int MaxBoundaryLayers = 4;
    private Vector2[] boundaryBottomLeft = new Vector2[MaxBoundaryLayers] { Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero };
    private Vector2[] boundaryTopRight = new Vector2[MaxBoundaryLayers] { Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero };

    [Header("Mouse Direction")]
    public float mouseTrackingSpeed = 1f;
    public bool lookAtMouseDirection = false;

    [Header("Camera Blend")]
    public CameraBlend blendTarget = null;
    private ECameraBlendingType cameraBlendingType = ECameraBlendingType.None;
    private Timer blendTimer = new Timer(1f, false, false);

    [Header("Zoom In/Out")]
    private bool isZoomMoving = false;
    public const float DefaultZoom = 5.625f;
    public float CurrentZoom
    {
        get;
        private set;
    }
    public float ZoomTo
    {
        get;
        private set;
    }
    public float ZoomFrom
    {
        get;
        private set;
    }
    /// <summary>
    /// Orthographic size captured when a blend starts or is cleared. It is the lerp start in both
    /// directions.
    /// </summary>
    private float blensStartZoom = 0f;
    private Timer zoomTimer = new Timer();


    [Header("Shake")]
    public ShakeCamera veryShortShake = null;
    /// <summary>
    /// Holds shakes of 0.08 s or longer. An entry is reused once it is no longer IsActivated.
    /// </summary>
    public ShakeCamera[] shakePool = new ShakeCamera[] { };

    /// <summary>
    /// Global offset that is eased toward the mouse when lookAtMouseDirection is set.
    /// SetCameraPosition resets it.
    /// </summary>
    private Vector3 offset = Vector3.zero;
    private bool globalOffsetEnabled = true;
    private Vector2 shakeOffset = Vector2.zero;

    private Camera cam;
    #endregion

    private void Awake()
    {
        cam = GetComponent<Camera>();
    }
    private void Start()
    {
        // Forces the camera to DefaultZoom, whatever size the Camera component had.
        ZoomTo = DefaultZoom;
        CurrentZoom = ZoomTo;
        cam.orthographicSize = CurrentZoom;

        offset = Vector3.zero;
        shakeOffset = Vector2.zero;
    }
    private void LateUpdate()
    {
        // Main Camera Update
        if (tempTargetFollowing)
        {
            // A destroyed temp target compares equal to null in Unity, so following ends instead
            // of reading a dead Transform.
            if (tempTarget == null || tempTargetTimer.Update(Time.deltaTime))
            {
                ResetTempTarget();
            }
        }

        if (lookAtMouseDirection)
        {
            // ▶ 새로운 입력 시스템: 이 프레임에 읽은 마우스 스크린 좌표

            Vector2 mouseScreen = Mouse.current.position.ReadValue();

            // ▶ 스크린 좌표를 노말라이즈 (0~1)
            Vector3 mouseViewport = cam.ScreenToViewportPoint((Vector3)mouseScreen);

            // ▶ -0.5 ~ +0.5 범위로 변환
            Vector3 mouseDir = Vector3.zero;
            // Clamping keeps off-screen mouse positions inside 0..1. After subtracting 0.5 and
            // scaling by 8, the right edge x=1 gives +4, so the goal stays within ±4 units.
            mouseDir.x = Mathf.Clamp01(mouseViewport.x);
            mouseDir.y = Mathf.Clamp01(mouseViewport.y);
            mouseDir += new Vector3(-0.5f, -0.5f, 0f);
            mouseDir *= 8f;
            // Subtracting offset turns the goal into the remaining error, so offset eases toward
            // it on unscaled time. At speed 1 and 60 fps it closes about 0.55% (0.33/60) of the
            // gap per frame.
            mouseDir -= offset;

            // ▶ 원하는 방식으로 offset 반영
            offset += 0.33f * GameTimeManager.UnscaledDeltaTime * mouseTrackingSpeed * mouseDir;
        }

        // Stays zero when there is no Target, so the tracked point then eases back toward the
        // origin.
        Vector3 updatedTargetPos = Vector3.zero;

        if (Target != null)
        {
            // Auto zoom takes priority over a running SetZoom lerp, and zoomTimer is not advanced
            // meanwhile. The size eases at 5*dt per frame toward CalcDualZoom's result.
            if (dualTargetFollowing && (useSecondPosition || secondTarget != null) && dualAutoZoom)
            {
                float targetZoom = CalcDualZoom(Target.position, GetSecondPosition());
                CurrentZoom = Mathf.Lerp(CurrentZoom, targetZoom, 5f * Time.deltaTime);
            }
            else if (isZoomMoving)
            {
                // The zoom timer runs on GameTimeManager's unscaled delta, unlike the temp and
                // blend timers, which use Time.deltaTime.
                if (zoomTimer.Update(GameTimeManager.UnscaledDeltaTime))
                {
                    isZoomMoving = false;
                    CurrentZoom = ZoomTo;
                }
                else
                {
                    CurrentZoom = Mathf.Lerp(ZoomFrom, ZoomTo, zoomTimer.Ratio);
                }
            }

            updatedTargetPos = Target.transform.position;
            if (dualTargetFollowing)
            {
                // When the second Transform is gone and no fixed point is set, dual mode ends this
                // frame. That also hands any auto zoom back to DefaultZoom.
                if (!useSecondPosition && secondTarget == null)
                {
                    ResetDualTarget();
                }
                else
                {
                    // Weighted point: with weight 0.25, Target at (0,0) and the second point at
                    // (8,0), the camera aims at (2,0).
                    updatedTargetPos = Vector3.Lerp(Target.position, GetSecondPosition(), dualTargetWeight);
                }
            }
            if (tempTargetFollowing)
            {
                updatedTargetPos += tempOffset;
            }

            // Locking overrides Target, dual and temp offset, and it skips the boundary clamp
            // below. lockedPosition is a Vector2, so z becomes 0.
            if (turnOnLockPosition)
            {
                updatedTargetPos = lockedPosition;
            }

            // Boundary의 순서는 상위(마지막 Index)가 우선한다.
            int boundaryRange = -1;
            // Later indices overwrite earlier ones, so the highest enabled layer wins.
            for (int i = 0; i < MaxBoundaryLayers; ++i)
            {
                if (turnOnBoundaryRestriction[i])
                    boundaryRange = i;
            }

            if (!turnOnLockPosition && boundaryRange != -1)
            {
                Vector2 bottomLeft = boundaryBottomLeft[boundaryRange];
                Vector2 topRight = boundaryTopRight[boundaryRange];
                Vector2 bounds = topRight - bottomLeft;
                Vector2 center = (topRight + bottomLeft) / 2;

                // Half extents of the view: with size 5.625 and a 16:9 aspect, width is 10 and
                // height is 5.625.
                float width = cam.orthographicSize * cam.aspect;
                float height = cam.orthographicSize;

                // x
                if (width * 2 >= bounds.x)
                {
                    // A view at least as wide as the boundary centres on it. For example, x bounds
                    // 0..20 with half width 10 give x = 10.
                    updatedTargetPos.x = center.x;
                }
                else
                {
                    // Keeps both view edges inside the boundary. With half width 10 and a left
                    // edge at 0, a target at x=1 is moved to 10.
                    if ((updatedTargetPos.x - width) < bottomLeft.x)
                        updatedTargetPos.x = bottomLeft.x + width;

                    if ((updatedTargetPos.x + width) > topRight.x)
                        updatedTargetPos.x = topRight.x - width;
                }

                // y
                if (height * 2 >= bounds.y)
                {
                    updatedTargetPos.y = center.y;
                }
                else
                {
                    // Same clamp vertically, using orthographicSize as the half height.
                    if ((updatedTargetPos.y - height) < bottomLeft.y)
                        updatedTargetPos.y = bottomLeft.y + height;

                    if ((updatedTargetPos.y + height) > topRight.y)
                        updatedTargetPos.y = topRight.y - height;
                }
            }
        }

        Vector3 newPosDelta = updatedTargetPos - CurrentTargetPosition;

        // 위치 이동
        if (dualTargetFollowing)
        {
            // Dual mode always eases and never snaps, moving dualFollowSpeed times the gap per
            // second.
            CurrentTargetPosition += dualFollowSpeed * Time.deltaTime * newPosDelta;
        }
        else
        {
            const float TeleportDistX = 500;
            // The comparison uses squared length, so a jump longer than about 22.4 units (√500)
            // snaps instead of easing.
            bool dontMove = newPosDelta.sqrMagnitude > TeleportDistX;

            if (dontMove == true)
                CurrentTargetPosition = updatedTargetPos;
            else
            {
                // 카메라 렉 현상!
                if (tempTargetFollowing)
                {
                    // 팝업 카메라
                    const float speed = 4;
                    CurrentTargetPosition += speed * Time.deltaTime * newPosDelta * tempTargetCameraMoveSpeedMultiplier;
                }
                else
                {
                    // 기본 이동
                    const float speed = 9;
                    // Exponential easing: at 60 fps a speed of 9 covers 15% of the remaining gap
                    // each frame.
                    CurrentTargetPosition += speed * Time.deltaTime * newPosDelta;
                }
            }
        }

        // Actual
        Vector3 updatedPos = CurrentTargetPosition;

        // The offset is added after smoothing, so mouse tracking isn't delayed by the follow
        // easing.
        if (globalOffsetEnabled)
            updatedPos += offset;

        if (cameraBlendingType == ECameraBlendingType.None)
        {
            // With no blend running, an assigned blendTarget sets the size immediately, and also
            // the position when changeTarget is set. Otherwise the tracked zoom applies.
            if (blendTarget != null)
            {
                if (blendTarget.changeTarget)
                {
                    updatedPos = blendTarget.transform.position;
                }
                cam.orthographicSize = blendTarget.orthographicSize;
            }
            else
            {
                cam.orthographicSize = CurrentZoom;
            }
        }
        else if (cameraBlendingType == ECameraBlendingType.Set)
        {
            // Set phase interpolates from the tracked view and blensStartZoom toward the blend
            // camera. When the timer ends, the None branch holds it there.
            if (blendTimer.Update(Time.deltaTime))
            {
                cameraBlendingType = ECameraBlendingType.None;

                if (blendTarget.changeTarget)
                {
                    updatedPos = blendTarget.transform.position;
                }
                cam.orthographicSize = blendTarget.orthographicSize;
            }
            else
            {
                if (blendTarget.changeTarget)
                {
                    updatedPos = Vector3.Lerp(updatedPos, blendTarget.transform.position, blendTimer.Ratio);
                }
                cam.orthographicSize = Mathf.Lerp(blensStartZoom, blendTarget.orthographicSize, blendTimer.Ratio);
            }
        }
        else if (cameraBlendingType == ECameraBlendingType.Reset)
        {
            // Reset phase mirrors Set, easing from the blend camera back to the tracked position
            // and CurrentZoom before clearing blendTarget.
            if (blendTimer.Update(Time.deltaTime))
            {
                blendTarget = null;
                blensStartZoom = 0f;
                cameraBlendingType = ECameraBlendingType.None;
                cam.orthographicSize = CurrentZoom;
            }
            else
            {
                if (blendTarget.changeTarget)
                {
                    updatedPos = Vector3.Lerp(blendTarget.transform.position, updatedPos, blendTimer.Ratio);
                }
                cam.orthographicSize = Mathf.Lerp(blensStartZoom, CurrentZoom, blendTimer.Ratio);
            }
        }

        // Camera Shake
        shakeOffset = Vector2.zero;

        // Offsets from veryShortShake and from every active pool entry are summed, and only their
        // XY is applied.
        if (veryShortShake != null && veryShortShake.IsActivated)
        {
            shakeOffset += veryShortShake.GetOffset(updatedPos, Time.deltaTime);
        }

        foreach (var shake in shakePool)
        {
            if (shake.IsActivated)
                shakeOffset += shake.GetOffset(updatedPos, Time.deltaTime);
        }

        // z is forced after blending, so a blend target's z never reaches the camera.
        updatedPos.z = zOffset;
        transform.position = new Vector3(updatedPos.x + shakeOffset.x, updatedPos.y + shakeOffset.y, updatedPos.z);
    }

    public void SetGlobalOffset(Vector3 offset)
    {
        this.offset = offset;
    }
    public void TurnOnGlobalOffset()
    {
        globalOffsetEnabled = true;
    }
    public void TurnOffGlobalOffset()
    {
        globalOffsetEnabled = false;
    }

    /// <summary>
    /// Changes only the followed Transform. Without followImmediately the camera eases over from
    /// its current tracked point.
    /// </summary>
    public void SetTarget(Transform target, bool followImmediately)
    {
        Target = target;

        if (followImmediately)
            SetTargetPosition(Target.transform.position);
    }
    /// <summary>
    /// Snaps both the tracked point and the transform, bypassing the easing.
    /// </summary>
    public void SetTargetPosition(Vector3 position)
    {
        position.z = 0f;
        this.CurrentTargetPosition = position;
        transform.position = CurrentTargetPosition + new Vector3(0, 0, zOffset);
    }

    /// <summary>
    /// Rejected while a temp target is active. Stores the current Target so ResetTempTarget can
    /// restore it. time is counted in Time.deltaTime seconds, and a very short time only logs a
    /// warning.
    /// </summary>
    public void SetTempTarget(Transform target, Vector3 offset = default, float time = 9999f, bool immediately = false)
    {
        if (tempTargetFollowing == true)
        {
            Debug.LogWarning("Temp Target Already Following");
            return;
        }
        if (time <= 0.066f)
        {
            Debug.LogWarning("time이 너무 짧습니다.");
        }
        tempTargetFollowing = true;

        prevTarget = this.Target;
        SetTarget(target, immediately);

        this.tempTarget = target;
        this.tempOffset = offset;
        this.tempTargetTimer.time = time;
        this.tempTargetTimer.SetTimer(0f);
    }

    /// <summary>
    /// Scales only the temp-follow easing speed of 4. ResetTempTarget restores it to 1.
    /// </summary>
    public void SetTempTargetCameraMoveSpeedMultiplier(float multiplier)
    {
        this.tempTargetCameraMoveSpeedMultiplier = multiplier;
    }

    /// <summary>
    /// Restores prevTarget without snapping, so the camera eases back.
    /// </summary>
    public void ResetTempTarget()
    {
        if (!tempTargetFollowing)
            return;

        tempTargetFollowing = false;
        SetTarget(prevTarget, false);
        this.tempTarget = null;

        // 초기화
        tempTargetCameraMoveSpeedMultiplier = 1f;
    }

    /// <summary>
    /// Ignores a null second. Otherwise it ends any temp follow first, clamps weight, and stores
    /// the margin that CalcDualZoom uses.
    /// </summary>
    public void SetDualTarget(Transform second, float weight, bool autoZoom = false, float marginPixels = 32f, float followSpeed = 4f)
    {
        if (second == null)
            return;

        ResetTempTarget();

        dualTargetFollowing = true;
        secondTarget = second;
        useSecondPosition = false;
        dualTargetWeight = Mathf.Clamp01(weight);
        dualAutoZoom = autoZoom;
        dualZoomMarginPixels = marginPixels;
        dualFollowSpeed = followSpeed;
    }

    /// <summary>
    /// Same as the Transform overload, but follows a fixed world point.
    /// </summary>
    public void SetDualTarget(Vector3 position, float weight, bool autoZoom = false, float marginPixels = 32f, float followSpeed = 4f)
    {
        ResetTempTarget();

        dualTargetFollowing = true;
        secondTarget = null;
        secondPosition = position;
        useSecondPosition = true;
        dualTargetWeight = Mathf.Clamp01(weight);
        dualAutoZoom = autoZoom;
        dualZoomMarginPixels = marginPixels;
        dualFollowSpeed = followSpeed;
    }

    public void SetDualTargetWeight(float weight)
    {
        dualTargetWeight = Mathf.Clamp01(weight);
    }

    public void SetDualFollowSpeed(float followSpeed)
    {
        dualFollowSpeed = followSpeed;
    }

    /// <summary>
    /// Only switches an active dual follow onto a fixed point and is ignored otherwise.
    /// </summary>
    public void SetDualTargetPosition(Vector3 position)
    {
        if (!dualTargetFollowing)
            return;

        useSecondPosition = true;
        secondTarget = null;
        secondPosition = position;
    }

    /// <summary>
    /// If auto zoom was driving the size, hands control back to a 0.3 s lerp to DefaultZoom.
    /// </summary>
    public void ResetDualTarget()
    {
        if (!dualTargetFollowing)
            return;

        dualTargetFollowing = false;
        secondTarget = null;
        useSecondPosition = false;

        if (dualAutoZoom)
        {
            dualAutoZoom = false;
            ResetZoom(0.3f);
        }
    }

    /// <summary>
    /// When useSecondPosition is false, secondTarget must be non-null. LateUpdate checks this
    /// before calling.
    /// </summary>
    private Vector3 GetSecondPosition()
    {
        return useSecondPosition ? secondPosition : secondTarget.position;
    }

    /// <summary>
    /// Half the distance on each axis plus the margin must fit, and the horizontal need is divided
    /// by aspect. For example, dx 20, dy 4, 16:9 and margin 2 give vertical 4 and horizontal
    /// 12/1.78 ≈ 6.75, so the result is 6.75. It never goes below DefaultZoom.
    /// </summary>
    private float CalcDualZoom(Vector3 a, Vector3 b)
    {
        float margin = dualZoomMarginPixels / PixelsPerUnit;
        float dy = Mathf.Abs(a.y - b.y);
        float dx = Mathf.Abs(a.x - b.x);
        float zoomVertical = dy * 0.5f + margin;
        float zoomHorizontal = dx * 0.5f + margin;
        zoomHorizontal /= cam.aspect;
        return Mathf.Max(DefaultZoom, zoomVertical, zoomHorizontal);
    }

    /// <summary>
    /// Starts from the camera's actual size, so a call mid-zoom or mid-blend continues from where
    /// it is. LateUpdate advances the zoom only while Target is set.
    /// </summary>
    public void SetZoom(float zoom, float time)
    {
        isZoomMoving = true;
        ZoomTo = zoom;
        ZoomFrom = cam.orthographicSize;
        CurrentZoom = cam.orthographicSize;
        zoomTimer.time = time;
        zoomTimer.SetTimer(0f);
    }

    public void ResetZoom(float time = 0.3f)
    {
        SetZoom(DefaultZoom, time);
    }

    /// <summary>
    /// Captures the current size as the start, so replacing an active blend restarts from the
    /// current view.
    /// </summary>
    public void SetBlendCamera(CameraBlend camera, float time)
    {
        cameraBlendingType = ECameraBlendingType.Set;
        blensStartZoom = cam.orthographicSize;

        blendTarget = camera;
        blendTimer.time = time;
        blendTimer.SetTimer(0f);
    }

    /// <summary>
    /// Does nothing without a blend target. blendTarget stays set until the Reset phase finishes.
    /// </summary>
    public void ClearBlendCamera(float time)
    {
        if (blendTarget == null)
            return;

        cameraBlendingType = ECameraBlendingType.Reset;
        blensStartZoom = cam.orthographicSize;

        blendTimer.time = time;
        blendTimer.SetTimer(0f);
    }

    /// <summary>
    /// The z of position is dropped because lockedPosition is a Vector2.
    /// </summary>
    public void LockPosition(Vector3 position)
    {
        if (turnOnLockPosition == false)
            turnOnLockPosition = true;

        lockedPosition = position;
    }

    public void UnlockPosition()
    {
        if (turnOnLockPosition == true)
            turnOnLockPosition = false;
    }

    /// <summary>
    /// 레이어가 높을 수록 상위
    /// </summary>
    public void SetBoundaryRestriction(int layer, Vector2 bottomLeft, Vector2 topRight)
    {
        // Out-of-range layers are ignored without warning.
        if (layer < 0 || layer >= MaxBoundaryLayers)
            return;

        turnOnBoundaryRestriction[layer] = true;
        boundaryBottomLeft[layer] = bottomLeft;
        boundaryTopRight[layer] = topRight;
    }

    /// <summary>
    /// Only clears the flag, so LateUpdate falls back to the next lower enabled layer.
    /// </summary>
    public void ResetBoundaryRestriction(int layer)
    {
        if (layer < 0 || layer >= MaxBoundaryLayers)
            return;

        turnOnBoundaryRestriction[layer] = false;
    }

    /// <summary>
    /// Shakes shorter than 0.08 s all restart the shared veryShortShake and return null. Longer
    /// ones take the first idle pool entry. If all entries are busy, it logs an error and returns
    /// null.
    /// </summary>
    public ShakeCamera CreateCameraShaking(Vector3 position, EShakeCameraType type, Vector2 velocity, float time = 0.2f, float sensitivity = 1.0f)
    {
        if (time < 0.08f)
        {
            veryShortShake.Activate(position, type, velocity, time, sensitivity);
        }
        else
        {
            foreach (var shake in shakePool)
            {
                if (shake.IsActivated)
                    continue;

                shake.Activate(position, type, velocity, time, sensitivity);
                return shake;
            }
            Debug.LogError("CreateCamereShaking 실패 : 모든 Shake 풀이 동작중임");
        }
        return null;
    }

    /// <summary>
    /// Clears the global offset and syncs the tracked point with the transform, so the next frame
    /// doesn't ease in. LateUpdate later overwrites z with zOffset.
    /// </summary>
    public void SetCameraPosition(Vector3 position)
    {
        offset = Vector3.zero;
        transform.position = position;
        CurrentTargetPosition = position;
    }
}
