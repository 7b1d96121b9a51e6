/*
 * Serializable globe data: land outlines as 2D point polygons plus destinations placed by latitude
 * and longitude.
 */
using System;
using UnityEngine;
namespace ZenneVik.RogueRacing
{
 [Serializable]
 public class GlobeLand
 {
  public GlobePolygon[] shapes;
  public GlobeDestination[] destinations;
 }
 [Serializable]
 public class GlobePolygon { public Vector2[] points; }
 [Serializable]
 public class GlobeDestination { public int id; public float lat; public float lon; }
}
