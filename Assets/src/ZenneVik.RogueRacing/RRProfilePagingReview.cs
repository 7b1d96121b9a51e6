/*
 * Runs an automated pass over the profile screen, created before the first scene only for matching
 * application versions, two environment flags and a command-line switch. It replaces the profiles
 * with the starter set, sets the master setting to 0, saves and opens the profiles screen. It then
 * appends each distinct combination of screen, modal, page and selection to a text file in the
 * verify directory.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace ZenneVik.RogueRacing
{
    public sealed class RRProfilePagingReview : MonoBehaviour
    {
        private RRGame game;
        private string last = "";

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)] private static void Begin()
        {
            if (Application.version != "0.1.36-round2" && Application.version != "0.1.36") return;
            if (Environment.GetEnvironmentVariable("RR_UNITY_VERIFY") != "1"
                || Environment.GetEnvironmentVariable("RR_PROFILE_UI_REVIEW") != "1"
                || !Environment.GetCommandLineArgs().Contains("--rr-verify")) return;
            new GameObject("Profile paging review").AddComponent<RRProfilePagingReview>();
        }
        private IEnumerator Start()
        {
            // Waits one frame so the game object exists before it is looked up.
            yield return null;
            game = UnityEngine.Object.FindFirstObjectByType<RRGame>();
            game.data.profiles = RRStarterDeckOptions.Profiles(null).ToList();
            game.profile = game.data.profiles[0];
            game.data.active = game.profile.id;
            game.data.settings.master = 0;
            game.Save();
            game.Go("profiles");
        }
        private void Update()
        {
            if (game == null) return;
            string state = $"{game.screen} | {game.modal} | page={game.scroll.x} | selected={game.profile.name}";
            // Writes only on change, so the file lists state transitions rather than one line per
            // frame.
            if (state == last) return;
            last = state; File.AppendAllText(Path.Combine(Environment.GetEnvironmentVariable("RR_UNITY_VERIFY_DIR"), "ui-states.txt"), state + "\n");
        }
    }
}
