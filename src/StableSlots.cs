/*
 * Gives each actor a lasting integer slot, with slots grouped in rings of twelve positions. A new
 * actor gets the free position in the lowest ring with room that lies farthest from occupied ones,
 * with ties going to the position closest to the preferred one.
 */
using System.Collections.Generic;
using System.Linq;

namespace ValheimSquad
{
public sealed class StableSlots<T> where T:class
{
 readonly Dictionary<T,int>slots=new Dictionary<T,int>();
 public int Count=>slots.Count;
 public int Claim(T actor,int preferred)
 {
  if(slots.TryGetValue(actor,out int existing))return existing;
  var used=new HashSet<int>(slots.Values);
  for(int ring=0;;ring++)
  {
   int best=-1,bestDistance=-1,bestRotation=int.MaxValue;
   for(int i=0;i<12;i++)
   {
    int candidate=ring*12+i;
    if(used.Contains(candidate))continue;
    // Circular gap to the nearest occupied position in this ring, capped at 6. For example,
    // occupied 0 and candidate 9 give min(9,3)=3.
    int distance=6;
    foreach(var occupied in used)
    {
     if(occupied/12!=ring)continue;
     int difference=System.Math.Abs(i-(occupied%12));
     distance=System.Math.Min(distance,System.Math.Min(difference,12-difference));
    }
    int rotation=System.Math.Abs(i-preferred);
    rotation=System.Math.Min(rotation,12-rotation);
    if(distance>bestDistance||(distance==bestDistance&&rotation<bestRotation))
    {
     best=candidate; bestDistance=distance; bestRotation=rotation;
    }
   }
   if(best>=0)
   {
    slots[actor]=best;
    return best;
   }
  }
 }
 public void Release(T actor)=>slots.Remove(actor);
}
}
