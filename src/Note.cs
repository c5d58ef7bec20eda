/*
 * Component that attaches one parsed BeatMap note to a game object.
 */
using UnityEngine;

public class Note : MonoBehaviour {
    public BeatMap.Note m_note = null;
}
