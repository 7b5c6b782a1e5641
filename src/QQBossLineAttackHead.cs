/*
 * Counts down the delay set by InitializeLaser and fires one rotated laser instance. It then waits
 * one more second before setting the inherited EndRequest, after which Update does nothing.
 */
using UnityEngine;

public class QQBossLineAttackHead : AnimatorLoopLifecycle
{
  public GameObject laserChargeAnimator;
  public GameObject laserPrefab;
  public Transform laserSpawnPoint;
  public FMODUnity.EventReference laserSoundEvent;

  private bool isLaserFired = false;
  private float disableTime = 1f;

  private float laserAngle;
  private float laserFireTime;

  private void Update()
  {
    if (EndRequest)
    {
      return;
    }

    if (!isLaserFired)
    {
      // On the frame the countdown drops to zero or below it still returns, so firing lands on the
      // next frame. Example: InitializeLaser(0.5, 45) fires after about half a second, rotated 45
      // degrees about Z.
      if (laserFireTime > 0f)
      {
        laserFireTime -= Time.deltaTime;
        return;
      }
      Laser();
      isLaserFired = true;
      return;
    }

    if (disableTime > 0f)
    {
      disableTime -= Time.deltaTime;
      return;
    }

    EndRequest = true;
  }

  public void InitializeLaser(float time, float angle)
  {
    laserFireTime = time;
    laserAngle = angle;
  }

  [AnimatorEvent]
  public void ActiveHeadLaserCharge()
  {
    laserChargeAnimator.gameObject.SetActive(true);
  }

  private void Laser()
  {
    // The charge object switched on by ActiveHeadLaserCharge is hidden as the laser appears.
    laserChargeAnimator.gameObject.SetActive(false);
    GameObject laser = Instantiate(laserPrefab, laserSpawnPoint.position, UnityEngine.Quaternion.identity);
    laser.transform.eulerAngles = new Vector3(0, 0, laserAngle);
    laser.SetActive(true);
    if (!laserSoundEvent.IsNull)
    {
      FMODUnity.RuntimeManager.PlayOneShot(laserSoundEvent, laserSpawnPoint.position);
    }
  }
}
