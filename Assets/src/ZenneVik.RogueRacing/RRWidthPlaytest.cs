/*
 * Before the first scene loads, if a marker file RR-WIDTH-PLAYTEST.txt sits beside the data folder
 * and RR_UNITY_VERIFY is not "1", saving is redirected to a separate folder and network reports
 * are turned off.
 */
using System;
using System.IO;
using UnityEngine;

namespace ZenneVik.RogueRacing {
	public static class RRWidthPlaytest {
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
		static void Setup() {
			if (Environment.GetEnvironmentVariable("RR_UNITY_VERIFY")=="1") return;
			if (!File.Exists(Path.Combine(Application.dataPath,"..","RR-WIDTH-PLAYTEST.txt"))) return;
			string players = Path.Combine(Application.persistentDataPath,"players.json");
			string root=Path.Combine(Application.persistentDataPath,"WidthTest029");
			Directory.CreateDirectory(root);
			Store.OverridePath=root;
			RRReports.SuppressNetwork=true;
			// Seeds the redirected folder once from the existing player file, with any saved race
			// and test race cleared.
			if (!File.Exists(Path.Combine(root,"players.json")) && File.Exists(players)) {
				PlayerData data = JsonUtility.FromJson<PlayerData>(File.ReadAllText(players)); data.race=null; data.testRace=null; Store.Write<PlayerData>("players.json",data);
			}
		}
	}
}
