using System;
using System.Collections.Generic;

namespace ZenneVik.RogueRacing
{
    // A track design studio draft, saved with JsonUtility as hex-track-draft-v1.json and exported as JSON.
    [Serializable]
    public class HexDraft
    {
        public string schema = "rogue-racing-hex";
        public int version = 1;
        public string name = "Untitled circuit";
        public string city = "", country = "";
        public float latitude, longitude;
        public bool locationSet;
        public int panoramaTrackId;
        public int laps; // RRTrackGenerator.Compile clamps it to 1..10: an editor draft test-drives one lap, the examples set 2
        public float tile_radius = RRHexEditor.TileRadius;
        public List<HexPiece> pieces = new List<HexPiece>();
        public List<RRGame.Decoration> decorations = new List<RRGame.Decoration>();
    }

    // One hex road tile: axial cell, shape (-2..2), entry and exit edges (0..5), crossing flags and locked section.
    [Serializable]
    public class HexPiece
    {
        public int q, r, kind, entry, exit;
        public bool overpass, hillCrossing;
        public string sectionId = "";

        public HexPiece Copy()
        {
            return (HexPiece)MemberwiseClone();
        }
    }
}
