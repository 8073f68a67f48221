using System.Collections.Generic;

namespace HardAntiCheat
{
  internal static class ModInfo
  {
    public const string GUID = "com.HardAntiCheat.melvinex";
    public const string NAME = "HardAntiCheat";
    public const string VERSION = "2.6.0";
  }

  public struct PlayerStatsData
  {
    public int Level;
    public int Experience;
  }

  public struct PlayerPositionData
  {
    public UnityEngine.Vector3 Position;
    public float Timestamp;
  }

  public struct PlayerMovementStats
  {
    public List<float> RecentSpeeds;
    public float TimeAtMaxSpeed;
  }

  public struct PlayerAirborneData
  {
    public float AirTime;
    public UnityEngine.Vector3 LastGroundedPosition;
    public int ServerSideJumpCount;
    public float LastVerticalPosition;
    public float VerticalStallTime;
  }
}
