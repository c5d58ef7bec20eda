/// <summary>
/// Compile-time settings shared across the app: version bytes, keep-alive and dead-server timing,
/// network latency smoothing, hand and foot speed limits and hit thresholds, scene fade and load
/// timing, spinner speed, and the leaderboard server address. Because these are const, their values
/// are copied into every place that uses them.
/// </summary>
public class Constants
{
    public const byte APP_VERSION = 7;
    public const byte APP_VERSION_VR = 5;
    public const byte MIN_REQUIRED_FIRMWARE_VERSION = 6;
    public const float KEEP_ALIVE_SEND_INTERVAL = 0.5f;
    public const float DEAD_SERVER_TIMEOUT = 10f;
    public const float NETWORK_LATENCY_SMOOTHING = 0.8f;
    public const float MAX_HAND_SPEED = 10f;
    public const float MAX_FOOT_SPEED = 10f;
    public const float MIN_HAND_SPEED_FOR_STATS = 0.5f;
    public const float MIN_FOOT_SPEED_FOR_STATS = 0.1f;
    public const float SOFT_HIT_SPEED_THRESHOLD = 1f;
    public const float FIRM_HIT_SPEED_THRESHOLD = 2f;
    public const float SCENE_FADE_DURATION = 0.5f;
    public const float MIN_SCENE_LOAD_TIME = 0.5f;
    public const float SPINNER_ROTATION_SPEED = 250f;
    public const string LEADERBOARD_SERVER_URL = "https://leaderboard.example:8080"; 
}
