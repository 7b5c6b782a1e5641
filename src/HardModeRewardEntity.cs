using UnityEngine;

/// <summary>
/// A hard mode reward, earned by clearing with at least 'stage' hard mode points and a clear type of
/// at least clearTargetType: passive points, or a permanent status ("ID/value"). Received rewards
/// are kept in the profile by guid ("HardModeReceivedReward", comma-separated).
/// </summary>
[CreateAssetMenu(fileName = "HardModeRewardEntity", menuName = "HardMode/Reward")]
public class HardModeRewardEntity : ScriptableObject
{
    public string guid = "";
    public int stage = 1;
    public int clearTargetType = 1;

    public EHardModeRewardType rewardType = EHardModeRewardType.PassivePoint;
    public int rewardPassivePoint;
    public string status = "";
}
