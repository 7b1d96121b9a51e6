/*
 * Loads card, track and fantasy definitions from JSON resources into static arrays, and resolves a
 * card name to its definition. Special names (stint tokens, Service Kit, obstacles, tuned copies,
 * worn Overdrive) go to their own handlers before the plain catalog lookup. The file also provides
 * team names and liveries, a seeded xorshift random stream with an in-place shuffle, and JSON
 * persistence. Saves go through a temporary file and keep a .bak copy, which reads fall back to.
 * Load must run before Card or BaseCardName, since both search Cards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ZenneVik.RogueRacing
{
    public static class Catalog
    {
        public static CardDef[] Cards;
        public static TrackDef[] Tracks;
        public static FantasyItem[] Fantasy;
        public static List<string> Starter;
        /// <summary>
        /// Each access builds a new 25-card list (8 + 7 + 7 + 3), so a caller can change its copy
        /// without affecting later reads.
        /// </summary>
        public static List<string> PlayerStarter => Enumerable.Repeat("Accelerate 20", 8)
            .Concat(Enumerable.Repeat("Brake 20", 7))
            .Concat(Enumerable.Repeat("Grip", 7))
            .Concat(new[] { "Charge", "Charge 1", "Charge 1" })
            .ToList();

        /// <summary>
        /// Example: "Accelerate 20" appears 8 times and gives 8, "Grip" gives 7, and "Charge"
        /// (once) or any absent name gives the floor of 6.
        /// </summary>
        public static int QuickCopies(string name) =>
            Math.Max(6, PlayerStarter.Count(n => n == name));
        public static readonly string[] TeamNames = {
            "Surnia Motorsport", "Gnoma Racing", "Burrow Works Racing",
            "Noctua Grand Prix", "Scandiacus Racing", "Flammeus Motorsport"
        };

        public static void Load()
        {
            // Repeat calls do nothing once Cards is set.
            if (Cards != null) return;
            var file = JsonUtility.FromJson<CardsFile>(Resources.Load<TextAsset>("Data/cards").text);
            Cards = file.items;
            Starter = file.starter.ToList();
            Tracks = JsonUtility.FromJson<TracksFile>(Resources.Load<TextAsset>("Data/tracks").text).items;
            Fantasy = JsonUtility.FromJson<FantasyItems>(Resources.Load<TextAsset>("Data/fantasy").text).items;
        }

        /// <summary>
        /// Order matters. Tokens and tuned names are checked before the fallback because
        /// BaseCardName would reduce them to a catalog name and lose their own definition. An
        /// unknown base name makes First throw.
        /// </summary>
        public static CardDef Card(string name)
        {
            if (RRStintCards.IsToken(name))
                return RRStintCards.Definition(name);
            if (RRStintPreview.Enabled && name == "Service Kit")
                return RREnduranceBattery.Definition(RRStintCards.ServiceKit());
            if (RRObstacles.Is(name))
                return RRObstacles.Definition(name);
            if (RRCardUpgrades.IsTuned(name))
                return RREnduranceBattery.Definition(RRCardUpgrades.Definition(name));
            if (name == "Overdrive [1 use]")
            {
                if (wornOverdrive == null)
                {
                    // The JSON round trip makes a separate copy, so changing its lines leaves the
                    // shared catalog Overdrive untouched. The copy is built once and cached.
                    wornOverdrive = JsonUtility.FromJson<CardDef>(JsonUtility.ToJson(
                        Cards.First(c => c.name == "Overdrive")));
                    wornOverdrive.lines = new[] { "+60 km/h", "1 USE LEFT" };
                }
                return wornOverdrive;
            }
            return RREnduranceBattery.Definition(Cards.First(c => c.name == BaseCardName(name)));
        }

        static CardDef wornOverdrive;

        public static string BaseCardName(string name)
        {
            // Removes the stint-token wrapper, then any upgrade suffix, then maps the worn
            // Overdrive to its catalog entry.
            name = RRCardUpgrades.BaseName(RRStintCards.Name(name));
            return name == "Overdrive [1 use]" ? "Overdrive" : name;
        }

        public static Livery TeamLivery(int i)
        {
            // Wraps any int into 0..5. For example, -1 gives ((-1 % 6) + 6) % 6 = 5, and 7 gives
            // 1.
            i = ((i % 6) + 6) % 6;
            Color[] body = {
                new Color(.20f, .25f, .29f), new Color(.30f, .12f, .055f), new Color(.64f, .54f, .36f),
                new Color(.025f, .055f, .14f), new Color(.92f, .95f, .96f), new Color(.59f, .25f, .095f)
            };
            Color[] accent = {
                new Color(1, .61f, .08f), new Color(.94f, .69f, .19f), new Color(.02f, .80f, .76f),
                new Color(.67f, .39f, .17f), new Color(.12f, .67f, .90f), new Color(.94f, .71f, .29f)
            };
            return new Livery
            {
                name = TeamNames[i],
                pattern = i,
                body = body[i],
                wings = new Color(.025f, .03f, .035f),
                accent = accent[i],
                trim = i == 4 ? new Color(.07f, .1f, .12f) : new Color(.91f, .85f, .7f)
            };
        }
    }

    public class RandomStream
    {
        /// <summary>
        /// Public, so storing and restoring this value resumes the same sequence.
        /// </summary>
        public uint state;
        /// <summary>
        /// A zero seed is replaced by 1 because shifts and XORs of zero stay zero, so Next would
        /// return 0 forever.
        /// </summary>
        public RandomStream(uint seed) { state = seed == 0 ? 1 : seed; }

        public uint Next()
        {
            state ^= state << 13;
            state ^= state >> 17;
            state ^= state << 5;
            return state;
        }
        /// <summary>
        /// Returns 0..max-1. A max of zero or less is treated as 1 and always yields 0.
        /// </summary>
        public int Range(int max) => (int)(Next() % (uint)Math.Max(1, max));

        public void Shuffle<T>(IList<T> list)
        {
            // Fisher–Yates from the end: each slot i swaps with a random j in 0..i. Lists of 0 or
            // 1 items are left as they are.
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = Range(i + 1);
                (list[i], list[j]) = (list[j], list[i]);
            }
        }
    }

    public static class Store
    {
        public static string OverridePath;
        public static string Root => OverridePath ?? Application.persistentDataPath;

        public static string PathFor(string file)
        {
            // Creates the folder on every call, so the first save works even when the root does
            // not exist yet.
            Directory.CreateDirectory(Root);
            return Path.Combine(Root, file);
        }

        public static bool Write<T>(string file, T data)
        {
            try
            {
                string path = PathFor(file);
                string json = JsonUtility.ToJson(data, true);
                // Writes to .tmp first, so a failed write leaves the previous save in place.
                // Replace needs an existing target and moves the old file to .bak, so the first
                // save uses Move instead.
                File.WriteAllText(path + ".tmp", json);
                if (File.Exists(path))
                    File.Replace(path + ".tmp", path, path + ".bak");
                else
                    File.Move(path + ".tmp", path);
                // Error reflects only the most recent Write, for whichever file it was.
                Error = "";
                return true;
            }
            catch (Exception e)
            {
                Error = "Could not save: " + e.Message;
                return false;
            }
        }

        public static T Read<T>(string file) where T : new()
        {
            // Tries the main file, then the .bak left by Replace. Any exception or null result
            // moves on to the next, and if both fail a fresh default T is returned.
            foreach (string suffix in new[] { "", ".bak" })
                try
                {
                    string path = PathFor(file) + suffix;
                    if (!File.Exists(path)) continue;
                    T value = JsonUtility.FromJson<T>(File.ReadAllText(path));
                    if (value != null) return value;
                }
                catch { }
            return new T();
        }
        public static string Error = "";
    }
}
