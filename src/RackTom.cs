/*
 * A Cymbal variant for toms that zeroes the spin about the normal after base setup. SetPivot moves
 * it to a world point and offsets its first child by the negated local position.
 */
using UnityEngine;

public class RackTom : Cymbal {

    protected override void Start ()
    {
        base.Start();

        // Toms have no rotation angle around normal
        m_angle_around_normal = 0;
        transform.localRotation = Quaternion.FromToRotation(Vector3.up, m_rest_normal) * Quaternion.Euler(0, m_angle_around_normal, 0);
    }

    public void SetPivot(Vector3 pivot)
    {
        transform.position = pivot;
        transform.GetChild(0).localPosition = -transform.localPosition;
    }
}
