/*
 * Builds three audio sources on the game object at start: looping music loaded from Resources, a
 * source for one-shot click effects, and a looping engine tone synthesised in code. Each frame,
 * Update lowers the music volume according to the screen and commentary state. It also fades the
 * engine volume in or out and sets the engine pitch from racer 0's effective value in the
 * simulation. Click depends on Start having created the effects source, so it does nothing until
 * then.
 */
using UnityEngine;

namespace ZenneVik.RogueRacing
{
    public class RRAudio : MonoBehaviour
    {
        RRGame game;
        AudioSource music, effects, engine;
        AudioClip click;

        void Start()
        {
            // When RR_UNITY_VERIFY is "1", the component turns itself off before creating any
            // source, so Update never runs and Click finds effects null and plays nothing.
            if (System.Environment.GetEnvironmentVariable("RR_UNITY_VERIFY") == "1") { enabled = false; return; }
            game = GetComponent<RRGame>();
            music = gameObject.AddComponent<AudioSource>();
            effects = gameObject.AddComponent<AudioSource>();
            engine = gameObject.AddComponent<AudioSource>();
            music.clip = Resources.Load<AudioClip>("Audio/Cipher");
            music.loop = true;
            if (music.clip != null) music.Play();
            click = Resources.Load<AudioClip>("Audio/click_001");
            // This is one second of mono samples at 22050 Hz. The 80, 160 and 320 Hz partials each
            // complete whole cycles in that second, so the loop joins without a click. Peak
            // amplitude is at most (0.42+0.15+0.08)*0.13 ≈ 0.085.
            const int n = 22050;
            var s = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / 22050f;
                s[i] = (0.42f * Mathf.Sin(Mathf.PI * 2f * 80f * t) + 0.15f * Mathf.Sin(Mathf.PI * 2f * 160f * t)
                     + 0.08f * Mathf.Sin(Mathf.PI * 2f * 320f * t)) * 0.13f;
            }
            var clip = AudioClip.Create("Original synthesized engine", n, 1, 22050, false);
            clip.SetData(s, 0);
            engine.clip = clip;
            engine.loop = true;
            engine.Play();
        }

        public void Click()
        {
            if (effects != null && click != null) effects.PlayOneShot(click, game.data.settings.sfx * 0.55f);
        }

        void Update()
        {
            if (game == null || music == null) return;
            // Commentary ducking (0.18) takes priority over the per-screen factors, and any screen
            // other than race or highlights gets full volume.
            music.volume = game.data.settings.music * (game.CommentarySpeaking ? 0.18f : game.screen == "race" ? 0.35f
                : game.screen == "highlights" ? 0.45f : 1f);
            bool running = game.screen == "race" && game.sim != null && !game.paused && game.modal == ""
                && (game.realRunning || game.busy) && game.sim.state.racers[0].finished == 0
                && game.sim.state.racers[0].fuel > 0;
            // Unscaled time keeps the fade running while the game is paused. The volume moves by
            // at most 1.0 per real second toward 30% of the sfx setting, or toward silence.
            engine.volume = Mathf.MoveTowards(engine.volume, running ? game.data.settings.sfx * 0.30f : 0f, Time.unscaledDeltaTime);
            if (game.sim != null)
            {
                float effective = game.sim.Effective(game.sim.state.racers[0]);
                // Every 32 units of effective value counts as one gear, clamped to 1..8, and the
                // remainder inside the gear raises the pitch. For example, 100 gives gear 3 and
                // remainder 4, so pitch is 0.7+0.36+0.083 ≈ 1.14. A value of 10 clamps to gear 1
                // and gives 0.7+0.12+0.21 ≈ 1.03.
                float gear = Mathf.Clamp(Mathf.Floor(effective / 32f), 1f, 8f);
                engine.pitch = 0.7f + gear * 0.12f + (Mathf.Repeat(effective, 32f) / 48f);
            }
        }
    }
}
