using UnityEngine;

/// <summary>
/// The unit's piece types. Values count up from KICK1 = 0, so (int)Num equals the number of drum
/// kinds before it. Keep Num last, and renumbering any member shifts every value after it.
/// </summary>
public enum DrumType
{
    KICK1 = 0,
    KICK2,
    SNARE1,
    SNARE2,
    CROSS_STICK,
    RACK_TOM_8,
    RACK_TOM_10,
    RACK_TOM_12,
    FLOOR_TOM_14,
    FLOOR_TOM_16,
    HIHATS,
    CRASH1,
    CRASH2,
    CRASH3,
    SPLASH1,
    SPLASH2,
    RIDE,
    RIDE_BELL,
    CHINA,
    STACK,
    COWBELL,
    CUSTOM_HAND,
    CUSTOM_HAND2,
    CUSTOM_HAND3,
    CUSTOM_FOOT,
    CUSTOM_HAND_AND_FOOT,
    Num
}

public abstract class BaseDrumkit : MonoBehaviour
{
    public abstract void BeginDrumkit(string name);
    public abstract void AddHandDrum(int id, DrumType type, Vector3 hand_pos, Quaternion hand_rot);
    public abstract void AddFootDrum(int id, DrumType type, Vector3 foot_pos, Quaternion foot_rot);
    public abstract void AddHandAndFootDrum(int id, DrumType type, Vector3 hand_pos, Quaternion hand_rot, Vector3 foot_pos, Quaternion foot_rot);
    public abstract void EndDrumkit();

    public abstract void MoveSticks(Vector3 ls_pos, Vector3 ls_dir, Vector3 lh_dir,
                                    Vector3 rs_pos, Vector3 rs_dir, Vector3 rh_dir);
    public abstract void MoveFeet(int lid0, int lid1, float lt, float ly, int rid0, int rid1, float rt, float ry);

    public abstract void HitHandDrum(int id, float vol, bool left_hand);
    public abstract void HitFootDrum(int id, float vol, bool splash);

    public abstract void SetHihatOpenness(int id, float openness);
    public abstract void ChokeCymbal(int id);
    public abstract void StopAnimation();
}
