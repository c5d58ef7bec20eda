using UnityEngine;

/// <summary>
/// Values count up from Tom1 = 0, so (int)Num equals the number of drum kinds before it. Keep Num
/// last, and renumbering any member shifts every value after it.
/// </summary>
public enum DrumType
{
    Tom1 = 0,
    Tom2,
    Tom3, 
    Tom4,
    RackTom1,
    RackTom2,
    ChinaCymbal, 
    RideCymbal, 
    SnareDrum,
    Hihat,
    SizzleCymbal,
    SpashCymbal,
    Kick,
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
