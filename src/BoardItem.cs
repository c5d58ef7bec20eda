/*
 * Component carrying a type, a time and a scored flag, with no behaviour.
 */
using UnityEngine;


public class BoardItem : MonoBehaviour {
    public int m_type = 0;
    public float m_time = 0.0f;
    public bool m_scored = false;
}
