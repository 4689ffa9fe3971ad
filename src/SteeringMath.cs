/*
 * Flattens a direction onto the horizontal plane and normalizes it; vertical input gives zero.
 */
using UnityEngine;

namespace ValheimSquad
{
public static class SteeringMath
{
 public static Vector3 HorizontalUnit(Vector3 direction)
 {
  direction.y=0;
  return direction.normalized;
 }
}
}
