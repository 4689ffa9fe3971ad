/*
 * Picks the focused entry if it is eligible and in the selection, else the first eligible entry,
 * else null.
 */
using System;
using System.Collections.Generic;

namespace ValheimSquad;

public static class InventorySelection
{
    public static T Owner<T>(T focus,IEnumerable<T> selection,Func<T,bool> eligible)where T:class
    {
        T candidate=null;
        foreach(var owner in selection)
        {
            if(!eligible(owner))continue;
            // With the class constraint, == compares references.
            if(owner==focus)return owner;
            candidate??=owner;
        }
        return candidate;
    }
}
