/*
 * Simulates cymbal wobble as a disc of points, each driven by its own damped spring with a
 * displacement and a speed. Hits add downward speed near the struck point. Each Update integrates
 * the springs, fits a plane through the displaced points with BestFitPlane, and tilts the
 * transform to that plane's normal while keeping a random spin about it. Start picks a rest angle
 * and axis according to whether the object sits under Hihats or on a RackTom, then Reset builds
 * the grid. The simulation sleeps after 30 near-rest frames; ApplyImpulse, GetDistances and
 * GetSpeeds wake it, and Choke decays the motion.
 */
using UnityEngine;
using System.Collections;

public class Cymbal : MonoBehaviour
{
    public float m_radius = 0.1778f;
    public Vector3 m_rest_normal = Vector3.up;

    public float m_stiffness = 0.025f;
    public float m_damping = 0.002f;
    public float m_impulse_multiplier = 1f;

    private const int NUM_FRAMES_TO_SLEEP = 30;

    const int RES = 30;
    Vector3[] m_points = new Vector3[RES * RES];
    float[] m_distances = new float[RES * RES];
    float[] m_speeds = new float[RES * RES];

    float m_extra_damping = 0.0f;
        
    Vector3 m_normal;
    protected float m_angle_around_normal;

    bool m_update = true;

    int m_num_frames_at_rest = 0;

    public float GetAngleAroundNormal()
    {
        return m_angle_around_normal;
    }

    /// <summary>
    /// The returned array is the live simulation state, and the call also wakes the simulation.
    /// </summary>
    public float[] GetDistances()
    {
        m_update = true;
        return m_distances;
    }

    public float[] GetSpeeds()
    {
        m_update = true;
        return m_speeds;
    }

    public void SetExtraDamping(float damping)
    {
        m_extra_damping = damping;
    }
    
    private float m_rest_angle = 0f;
    public float GetRestAngle()
    {
        return m_rest_angle;
    }

    private Vector3 m_rotation_axis = Vector3.zero;
    public Vector3 GetRotationAxis()
    {
        return m_rotation_axis;
    }

    public void ApplyImpulse(Vector3 hit_pos, float mag, Transform drumkit_transform = null, Transform hihats_transform = null)
    {
        if (m_choke_coroutine != null)
            StopCoroutine(m_choke_coroutine); // hits stop choke

        // Composes the current tilt with the hihat's local rotation, when one is given, so the hit
        // can be moved into the disc's own frame.
        Quaternion rot = Quaternion.FromToRotation(Vector3.up, m_normal);
        if (hihats_transform != null)
            rot = rot * hihats_transform.localRotation;

        // With a drumkit transform, the cymbal position is converted into drumkit space, so
        // hit_pos must be given in that same space.
        Vector3 local_translation = drumkit_transform != null ? drumkit_transform.InverseTransformPoint(transform.position) : transform.position;
        Vector3 local_space_hit = Quaternion.Inverse(rot) * (hit_pos - local_translation);
        // Flattens the hit onto the disc plane and clamps it to the rim, so off-edge hits act at
        // the nearest rim point.
        local_space_hit.y = 0f;
        float local_space_hit_len = local_space_hit.magnitude;
        if (local_space_hit_len > m_radius)
            local_space_hit *= m_radius / local_space_hit_len;

        mag *= m_impulse_multiplier;

        for (int i = 0; i < m_speeds.Length; i++)
        {
            float dist = (local_space_hit - m_points[i]).magnitude;
            // The weight falls off with squared distance and reaches zero at about 0.316. For
            // example, a point 0.1 away gets weight 0.9, which adds -0.9*mag to its speed.
            float weight = 1 - dist * dist * 10f;
            if (weight > 0)
                m_speeds[i] += -mag * weight;
        }
        m_update = true;
    }

    public void Reset()
    {
        Vector3 axis2 = Vector3.zero;
        Vector3 axis3 = Vector3.zero;

        Vector3.OrthoNormalize(ref m_rest_normal, ref axis2, ref axis3);

        int k = 0;
        for (int i = 0; i < RES; i++)
        {
            for (int j = 0; j < RES; j++)
            {
                // Spans -r to r in RES steps of 2r/29; only grid points strictly inside the circle
                // are kept, packed from index 0 up.
                var x = (-0.5f + (float)i / (RES - 1)) * (m_radius * 2);
                var y = (-0.5f + (float)j / (RES - 1)) * (m_radius * 2);
                if (x * x + y * y < m_radius * m_radius)
                {
                    m_points[k] = axis2 * x + axis3 * y;
                    m_distances[k] = 0;
                    m_speeds[k] = 0;
                    k++;
                }
            }
        }

        // Puts the transform back at the rest tilt, keeping this instance's spin about the normal.
        transform.localRotation = Quaternion.FromToRotation(Vector3.up, m_rest_normal) * Quaternion.Euler(0f, m_angle_around_normal, 0f);

        m_update = true;
        m_num_frames_at_rest = 0;
    }

    Coroutine m_choke_coroutine = null;
    public void Choke()
    {
        if (m_choke_coroutine != null)
            StopCoroutine(m_choke_coroutine);
        m_choke_coroutine = StartCoroutine(ChokeDecay());
    }

    IEnumerator ChokeDecay()
    {
        while (true)
        {
            var finished = true;
            // For dt = 1/60 the factor is about 0.846 per frame, so all motion shrinks until every
            // displacement is at most 0.001.
            var fac = Mathf.Exp(-10f * Time.deltaTime);
            for (int i = 0; i < m_distances.Length; i++)
            {
                m_distances[i] *= fac;
                m_speeds[i] *= fac;
                if (Mathf.Abs(m_distances[i]) > 0.001f)
                    finished = false;
            }
            if (finished)
                break;
            yield return null;
        }
        m_choke_coroutine = null;
    }

    protected virtual void Start()
    {
        if (gameObject.GetComponentInParent<Hihats>() != null)
        {
            m_rest_angle = 0f;
            // A hihat cymbal tilts about a fixed direction given in root space, converted here to
            // local space.
            Vector3 a2s_axis = transform.root.TransformDirection(new Vector3(-0.5f, 0f, -0.9f));
            m_rotation_axis = transform.worldToLocalMatrix.MultiplyVector(a2s_axis);
        }
        else if (gameObject.GetComponent<RackTom>() != null)
        {
            m_rest_angle = transform.localEulerAngles.x;
            m_rotation_axis = transform.worldToLocalMatrix.MultiplyVector(transform.right);
        }
        else
        {
            // Any other cymbal takes its rest angle and axis from its own starting local rotation.
            transform.localRotation.ToAngleAxis(out m_rest_angle, out m_rotation_axis);
        }

        // Gives each instance a random spin in [0, 360) degrees about its normal.
        m_angle_around_normal = Random.Range(0f, 360f);

        Reset();
    }

    void Update()
    {
        if (MovieRecorder.SkipUpdate())
            return;

        if (!m_update && !MovieRecorder.IsDumping())
        {
            // While asleep, the last fitted normal is still reapplied, so the pose holds without
            // integrating the springs.
            transform.localRotation = Quaternion.FromToRotation(Vector3.up, m_normal) * Quaternion.Euler(0f, m_angle_around_normal, 0f);
            return;
        }

        var dt = Time.deltaTime;
        if (!MovieRecorder.IsDumping())
        {
            // Caps the step at 1/56 s (about 0.0179) unless a movie is being dumped, which stops
            // long frames from making the springs blow up.
            dt = Mathf.Min(Time.deltaTime, 1.0f/(64.0f*7f/8f));
        }
        // Each point's mass is 1/Length, so acceleration is force*Length. With 900 entries and
        // stiffness 0.025, a unit displacement gives an acceleration of -22.5.
        float mass = 1.0f / m_distances.Length;
        for (int i = 0; i < m_distances.Length; i++)
        {
            float force = -m_stiffness * m_distances[i] - (m_damping + m_extra_damping) * m_speeds[i];
            float acceleration = force / mass;
            m_speeds[i] += acceleration * dt;
            m_distances[i] += m_speeds[i] * dt;
        }

        // compute the best fit plane normal
        var plane_data = new double[3 * m_points.Length];
        int idx = 0;
        for (int i = 0; i < m_points.Length; i++)
        {
            plane_data[idx++] = m_points[i].x;
            plane_data[idx++] = m_points[i].y + m_distances[i];
            plane_data[idx++] = m_points[i].z;
        }

        var plane_params = new double[4];
        BestFitPlane.Compute(plane_data, ref plane_params);
        m_normal = new Vector3((float)plane_params[0], (float)plane_params[1], (float)plane_params[2]);
        // Flips the fitted normal to point upward, since a plane fit can return either sign.
        if (m_normal.y < 0)
            m_normal *= -1;

        transform.localRotation = Quaternion.FromToRotation(Vector3.up, m_normal) * Quaternion.Euler(0f, m_angle_around_normal, 0f);

        // Sleep begins only after NUM_FRAMES_TO_SLEEP frames in a row within 0.1 degrees of rest;
        // any larger deviation resets the count.
        if (Vector3.Angle(m_rest_normal, m_normal) < 0.1f)
        {
            if (++m_num_frames_at_rest == NUM_FRAMES_TO_SLEEP)
            {
                m_update = false;
                m_num_frames_at_rest = 0;
            }
        }
        else
        {
            m_num_frames_at_rest = 0;
        }
    }
}
