/*
 * Parses song info JSON into song metadata plus nested arrays of difficulty beatmap sets, each set
 * holding its difficulty beatmaps. Each field is read from the key of the same name with a leading
 * underscore, relying on SimpleJSON's implicit conversions to string, float and int. Both levels
 * of arrays are filled into lists first and then copied out with ToArray, so the serialized fields
 * end up as plain arrays in JSON order.
 */
using System.Collections.Generic;
using SimpleJSON;
using System;

[System.Serializable]
public class SongInfo {
    /// <summary>
    /// Groups the difficulty beatmaps that share one beatmap characteristic name.
    /// </summary>
    [System.Serializable]
    public class DifficultyBeatmapSet {
        public string beatmapCharacteristicName;
        public DifficultyBeatmap[] difficultyBeatmaps;

    }

    /// <summary>
    /// One difficulty within a set, with its rank, beatmap file name and note jump settings.
    /// </summary>
    [System.Serializable]
    public class DifficultyBeatmap {
        public string difficulty;
        public int difficultyRank;
        public string beatmapFilename;
        public float noteJumpMovementSpeed;
        public float noteJumpStartBeatOffset;
    }

    public string version;
    public string songName;
    public string songSubName;
    public string songAuthorName;
    public string levelAuthorName;
    public float beatsPerMinute;
    public float shuffle;
    public float shufflePeriod;
    public float previewStartTime;
    public float previewDuration;
    public string songFilename;
    public string coverImageFilename;
    public string environmentName;
    public string allDirectionsEnvironmentName;
    /// <summary>
    /// Held as an int, so the value from "_songTimeOffset" goes through SimpleJSON's int conversion
    /// rather than a float one.
    /// </summary>
    public int songTimeOffset;

    public DifficultyBeatmapSet[] difficultyBeatmapSets;

    public SongInfo(string json_text) {
        JSONNode jn = JSON.Parse(json_text);

        version = jn["_version"];
        songName = jn["_songName"];
        songSubName = jn["_songSubName"];
        songAuthorName = jn["_songAuthorName"];
        levelAuthorName = jn["_levelAuthorName"];
        beatsPerMinute = jn["_beatsPerMinute"];
        shuffle = jn["_shuffle"];
        shufflePeriod = jn["_shufflePeriod"];
        previewStartTime = jn["_previewStartTime"];
        previewDuration = jn["_previewDuration"];
        songFilename = jn["_songFilename"];
        coverImageFilename = jn["_coverImageFilename"];
        environmentName = jn["_environmentName"];
        allDirectionsEnvironmentName = jn["_allDirectionsEnvironmentName"];
        songTimeOffset = jn["_songTimeOffset"];

        // Sets keep the order they appear in the JSON; nothing here sorts them or their beatmaps.
        List<DifficultyBeatmapSet> sets = new List<DifficultyBeatmapSet>();
        JSONNode jna = jn["_difficultyBeatmapSets"];
        for (int i = 0; i < jna.AsArray.Count; ++i) {
            DifficultyBeatmapSet dbs = new DifficultyBeatmapSet();

            dbs.beatmapCharacteristicName = jna[i]["_beatmapCharacteristicName"];

            List<DifficultyBeatmap> maps = new List<DifficultyBeatmap>();
            JSONNode dbm_jna = jna[i]["_difficultyBeatmaps"];
            // Inner loop reads the "_difficultyBeatmaps" array of the current set, indexing
            // dbm_jna[j] again for each field.
            for (int j = 0; j < dbm_jna.AsArray.Count; ++j) {
                DifficultyBeatmap dbm = new DifficultyBeatmap();

                dbm.difficulty = dbm_jna[j]["_difficulty"];
                // This field alone calls AsInt explicitly; the other numeric fields use the
                // implicit conversion from the node.
                dbm.difficultyRank = dbm_jna[j]["_difficultyRank"].AsInt;
                dbm.beatmapFilename = dbm_jna[j]["_beatmapFilename"];
                dbm.noteJumpMovementSpeed = dbm_jna[j]["_noteJumpMovementSpeed"];
                dbm.noteJumpStartBeatOffset = dbm_jna[j]["_noteJumpStartBeatOffset"];

                maps.Add(dbm);
            }
            dbs.difficultyBeatmaps = maps.ToArray();

            sets.Add(dbs);
        }
        difficultyBeatmapSets = sets.ToArray();
    }
}
