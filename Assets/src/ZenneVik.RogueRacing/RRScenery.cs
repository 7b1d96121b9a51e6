/*
 * Finds a circuit's panorama and lighting data in a JSON catalog that is loaded once, and turns
 * the panorama's light position into a world direction.
 */
using System.Linq;
using UnityEngine;

namespace ZenneVik.RogueRacing
{
    /// <summary>
    /// One catalog entry; lightU and lightV place the light in panorama texture coordinates.
    /// </summary>
    [System.Serializable]
    public class CircuitPanorama
    {
        public int trackId;
        public string trackName, region, texture, sourceId, photoLocation, matchNote;
        public float horizonTilt, rotation = 40f, exposure = 1, sunIntensity = 1.15f;
        public float lightU = .6f, lightV = 0.25f, shadowStrength = .8f;
        public string lightKind = "direct", lightEvidence = "";
        public Color lightColour = new Color(1f, .96f, .87f);
    }
    [System.Serializable] public class PanoramaCatalog { public CircuitPanorama[] circuits; }

    public static class RRScenery
    {
        static CircuitPanorama[] entries;
        public static CircuitPanorama[] Entries
        {
            get
            {
                // A missing catalog gives an empty array, so Find returns null.
                if (entries == null) { var text = Resources.Load<TextAsset>("Data/circuit-panoramas"); entries = text == null ? new CircuitPanorama[0] : JsonUtility.FromJson<PanoramaCatalog>(text.text).circuits; }
                return entries;
            }
        }

        public static CircuitPanorama Find(TrackDef track)
        {
            if (track == null) return null;
            // Tracks with a negative id borrow the panorama named by panoramaTrackId; others must
            // match id, name and region.
            if (track.id < 0 && track.panoramaTrackId > 0) return Entries.FirstOrDefault(e => e.trackId == track.panoramaTrackId);
            return Entries.FirstOrDefault(e => e.trackId == track.id && e.trackName == track.name && e.region == track.region);
        }

        public static bool IsDry(TrackDef track) => new[] { "Morocco", "Namibia", "Chile", "Peru", "Iceland" }.Contains(track.region) || (track.region == "USA" && (track.id == 17 || track.id == 22));
        public static Vector3 LightDirection(CircuitPanorama entry)
        {
            // u spans a full turn of longitude; v runs from straight up at 0 to straight down at
            // 1. Defaults u 0.6 and v 0.25 give −36° longitude, 45° from vertical, before the
            // horizon tilt and panorama rotation are applied.
            float longitude = (.5f - entry.lightU) * Mathf.PI * 2, latitude = entry.lightV * Mathf.PI;
            var local = new Vector3(Mathf.Cos(longitude) * Mathf.Sin(latitude), Mathf.Cos(latitude), Mathf.Sin(longitude) * Mathf.Sin(latitude));
            return (Quaternion.AngleAxis(-entry.rotation, Vector3.up) * Quaternion.AngleAxis(-entry.horizonTilt, Vector3.forward) * local).normalized;
        }
    }
}
