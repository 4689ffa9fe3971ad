namespace ValheimSquad;

// EN: Keeps visible fallback limited to actual death transitions instead of every removal of a stale selection id.
// PT-BR: Limita o fallback visível aos eventos reais de morte, sem alternar por remoções repetidas de IDs antigas.
public static class DeathControlPolicy
{
    // EN: The first confirmed death has its own selection path; later changes promote only a still-valid id.
    // PT-BR: A primeira morte confirmada tem caminho próprio; mudanças posteriores promovem apenas id válido.
    public static bool SelectFallback(bool firstDeath, bool hasSelection, bool validSelection) =>
        !validSelection && (firstDeath || hasSelection);
}
