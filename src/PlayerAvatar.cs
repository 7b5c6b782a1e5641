using Mirror;
using UnityEngine;

public partial class PlayerAvatar : UnitAvatar
{
}
