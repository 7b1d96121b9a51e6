/*
 * Holds story progress as public fields with no behaviour, marked serializable so Unity can save
 * and load it as one object.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZenneVik.RogueRacing
{
	[Serializable]
	public class StoryState
	{
		public int version = 1, breakRace, completedBreak, main, friends, rival, trust, friendship, respect;
		/// <summary>
		/// Starts as four entries, each zero.
		/// </summary>
		public int[] mainSegments = new int[4];
		public bool resolved = true, epilogueRead, mainEntryClosed, rewardPending, rewardClaimed;
		/// <summary>
		/// The strings start empty rather than null, so unset values read as empty strings.
		/// </summary>
		public string selected = "", outcome = "", incident = "", incidentReply = "", rivalId = "", incidentRivalId = "", activeMain = "", rewardChoice = "", teammateId = "", giftUsed = "";
		public uint random;
		public List<StoryOffer> offers = new(); public List<StorySeen> seen = new(); public List<string> completed = new(), flags = new(), journal = new(), mainCandidates = new(), encounters = new(), giftCards = new(); public List<StoryProgress> progress = new();
	}
}
