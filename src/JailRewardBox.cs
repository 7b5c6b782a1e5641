/*
 * Declares a reward box that adds nothing to AreaProp's behaviour.
 */
using Newtonsoft.Json;
using Mirror;
using UnityEngine;
using static TextHelper;

public class JailRewardBox : AreaProp
{


}
