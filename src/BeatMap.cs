/*
 * Parses beat map JSON into a version string and an array of notes, reading each note's fields
 * from the underscore-prefixed keys of the "_notes" array through SimpleJSON's implicit
 * conversions.
 */
using SimpleJSON;
using System;
using System.Collections.Generic;
using UnityEngine;


[System.Serializable]
public class BeatMap {
    [System.Serializable]
    public class Note {
        public float time;
        public int lineIndex;
        public int lineLayer;
        public int type;
        public int cutDirection;
    }

    public string version;

    public Note[] notes;

    public BeatMap(string json_text) {
        JSONNode jn = JSON.Parse(json_text);

        version = jn["_version"];

        List<Note> notes = new List<Note>();
        JSONNode jna = jn["_notes"];
        for (int i = 0; i < jna.AsArray.Count; ++i) {
            JSONNode n = jna[i];
            notes.Add(new Note {
                time = n["_time"],
                lineIndex = n["_lineIndex"],
                lineLayer = n["_lineLayer"],
                type = n["_type"],
                cutDirection = n["_cutDirection"]
            });
        }
        // Puts notes in ascending time order whatever order the JSON listed them in; List.Sort is
        // not stable, so notes with equal times may change relative order.
        notes.Sort((x, y) => x.time.CompareTo(y.time));
        this.notes = notes.ToArray();
    }
}
