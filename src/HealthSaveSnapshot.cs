/*
 * Remembers a health state so a later state can be compared for unchanged values, e.g. to skip
 * needless saves. Capture must run before Unchanged can return true.
 */
namespace ValheimSquad;

public sealed class HealthSaveSnapshot
{
    /// <summary>
    /// Slots 0–29 hold five six-part arrays in order. Slots 30–33 hold blood, bleed, wake delay and
    /// resilience.
    /// </summary>
    private readonly float[] values = new float[34];
    private bool captured, fatal, coma;
    private int bleedRevision, woundRevision;

    public bool Unchanged(HealthState state)
    {
        if (!captured || fatal != state.Fatal || coma != state.RecoveryComa || bleedRevision != state.BleedRevision || woundRevision != state.WoundRevision) return false;
        int index = 0;
        // The index runs across all arrays, so the comparison order must match the copy order in
        // Capture.
        return Same(state.Parts, ref index) && Same(state.PartBleed, ref index) && Same(state.Cuts, ref index) && Same(state.Bandaged, ref index) && Same(state.Blunt, ref index)
            && values[30] == state.Blood && values[31] == state.Bleed && values[32] == state.WakeDelay && values[33] == state.Resilience;
    }
    private bool Same(float[] source, ref int index)
    {
        if (source == null || source.Length != 6) return false;
        for (int part = 0; part < 6; part++) if (values[index++] != source[part]) return false;
        return true;
    }
    public void Capture(HealthState state)
    {
        int index = 0;
        Copy(state.Parts, ref index); Copy(state.PartBleed, ref index); Copy(state.Cuts, ref index);
        Copy(state.Bandaged, ref index); Copy(state.Blunt, ref index);
        values[30] = state.Blood; values[31] = state.Bleed; values[32] = state.WakeDelay; values[33] = state.Resilience;
        fatal = state.Fatal; coma = state.RecoveryComa; bleedRevision = state.BleedRevision; woundRevision = state.WoundRevision;
        // Captured is true only if all five arrays had six entries. A bad array sets the index to
        // -100, so it cannot end at 30 (e.g. bad first array: -100 + 24 = -76), and Unchanged
        // keeps returning false.
        captured = index == 30;
    }
    private void Copy(float[] source, ref int index)
    {
        // Once the index is negative, the remaining copies only advance it without writing.
        if (source == null || source.Length != 6) { index = -100; return; }
        for (int part = 0; part < 6; part++) { if (index >= 0) values[index] = source[part]; index++; }
    }
}
