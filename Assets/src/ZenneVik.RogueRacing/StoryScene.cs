/*
 * Serializable data for the story catalogue, its scenes and choices, and the per-run records of
 * offers, sightings and thread progress.
 */
using System;
namespace ZenneVik.RogueRacing {
[Serializable]public class StoryChoice{public string label,reply,flag,card,upgrade,callback;public int cost,cash,trust,friends,rival;public bool spy;}
[Serializable]public class StoryScene{
 public string id,thread,arc,title,repeatTitle,art,teaser,body;
 /// <summary>
 /// Field initializers set defaults for a scene's start limits, return window and offer count.
 /// </summary>
 public int step,lastStart=12,minRace=1,returnWindow=1,maxOffers=2;
 public string[] requires;public string expires="";public StoryChoice[] choices;
}
[Serializable]public class StoryCatalogue{public StoryScene[] scenes;}
[Serializable]public class StoryOffer{public string id;public bool returning;public int roll;}
[Serializable]public class StorySeen{
 public string id;public int race,count,firstRace,roll;public bool hasRoll;
}
[Serializable]public class StoryProgress{
 public string arc;public int step,startedRace;
 /// <summary>
 /// Both strings start empty rather than null.
 /// </summary>
 public string lastReply="",callback="";
}
}
