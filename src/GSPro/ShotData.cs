namespace GSPro
{
    /// <summary>
    /// One Open Connect message from the launch monitor, written as a JSON object with these
    /// property names.
    /// </summary>
    public class ShotData
    {
        public string DeviceID { get; set; }
        public string Units { get; set; }
        public int ShotNumber { get; set; }
        public string APIversion { get; set; }
        public BallData BallData { get; set; }
        public ClubData ClubData { get; set; }
        public ShotDataOptions ShotDataOptions { get; set; }
    }

    // Speed in mph, angles in degrees, spins in rpm.
    public class BallData
    {
        public float Speed { get; set; }
        public float SpinAxis { get; set; }
        public float TotalSpin { get; set; }
        public float BackSpin { get; set; }
        public float SideSpin { get; set; }
        public float HLA { get; set; }
        public float VLA { get; set; }
    }

    public class ClubData
    {
        public float Path { get; set; }
        public float FaceToTarget { get; set; }
        public float AngleOfAttack { get; set; }
        public float Loft { get; set; }
    }

    public class ShotDataOptions
    {
        public bool ContainsBallData { get; set; }
        public bool ContainsClubData { get; set; }
        public bool LaunchMonitorIsReady { get; set; }
        public bool LaunchMonitorBallDetected { get; set; }
        public bool IsHeartBeat { get; set; }
    }

    // Sent by the simulator with code 201.
    public class Player
    {
        public string Handed { get; set; }
        public string Club { get; set; }
        public float DistanceToTarget { get; set; }
        public string Surface { get; set; }
    }
}
