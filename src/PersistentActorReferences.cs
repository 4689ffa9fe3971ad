using System;
namespace ValheimSquad {
  /// <summary>
  /// Gives an actor's ZDO a stable id, created once on first request and
  /// stored on the ZDO itself.
  /// </summary>
  public static class PersistentActorReferences {
    public static string StableId(ZDO data) {
      string value=data.GetString("vs_squad_actor_guid","");
      // Empty means no id yet. The first call stores a new one and later calls return it.
      if(value=="") data.Set("vs_squad_actor_guid",value=Guid.NewGuid().ToString("N"));
      return value;
    }
  }
}
