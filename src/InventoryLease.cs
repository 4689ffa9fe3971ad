/*
 * Temporarily swaps a value: the constructor stores the current value and writes the replacement,
 * and Dispose writes the stored value back once, so a using block restores it.
 */
using System;

namespace ValheimSquad;

public sealed class InventoryLease<T>:IDisposable
{
    private readonly Action<T> write;
    private readonly T previous;
    private bool disposed;

    public InventoryLease(Func<T> read,Action<T> write,T replacement)
    {
        this.write=write;
        previous=read();
        write(replacement);
    }

    public void Dispose()
    {
        if(disposed)return;
        disposed=true;
        write(previous);
    }
}
