/*
 * Applies each debit through reserve, then runs place; any exception undoes the reserved debits
 * newest-first through restore. If every restore succeeds, the original exception is rethrown;
 * otherwise all errors are thrown together.
 */
using System;
using System.Collections.Generic;
namespace ValheimSquad;

/// <summary>
/// Reserves every source before construction and restores them in reverse order
/// if placement cannot complete.
/// </summary>
public static class BuildTransaction
{
    public static void Execute(IReadOnlyList<BuildDebit> debits,
        Action<BuildDebit> reserve, Action<BuildDebit> restore, Action place)
    {
        var reserved = 0;
        try
        {
            foreach (var debit in debits)
            {
                // Counted before reserve runs, so a debit whose reserve throws is also restored.
                // Example: the second of three throws, so indices 1 and 0 are restored.
                ++reserved;
                reserve(debit);
            }

            place();
        }
        catch (Exception error)
        {
            List<Exception> failures = null;
            for (var index = reserved - 1; index >= 0; --index)
            {
                try
                {
                    restore(debits[index]);
                }
                catch (Exception restoreError)
                {
                    // The original error leads the aggregate.
                    failures ??= new List<Exception> { error };
                    failures.Add(restoreError);
                }
            }

            if (failures != null)
            {
                throw new AggregateException("Falha ao restaurar materiais da obra.", failures);
            }

            throw;
        }
    }
}
