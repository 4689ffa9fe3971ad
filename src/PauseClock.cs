using System;
namespace ValheimSquad {
  /// <summary>Holds the clock at zero while held and restores the previous
  /// value on release only for a hold this instance owns.</summary>
  public sealed class PauseClock {
    readonly Func<float> read;readonly Action<float> write;float previous=1f;
    public bool Held {get;private set;}
    public PauseClock(Func<float> read,Action<float> write){this.read=read;this.write=write;}
    /// <summary>
    /// The clock is read only on the first hold. A zero or negative reading is stored as 1, so a
    /// release never restores a stopped clock.
    /// </summary>
    public void Hold(){if(!Held){float value=read();previous=value>0f?value:1f;Held=true;}Apply();}
    public void Apply(){if(Held)write(0f);}
    public void Release(bool restore){if(!Held)return;Held=false;if(restore)write(previous);}
  }
}
