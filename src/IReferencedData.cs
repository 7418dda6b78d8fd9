/*
 * Disposable data that can create another referenced copy of itself.
 */
using System;

namespace CydaTra
{
    public interface IReferencedData : IDisposable
    {
        IReferencedData CreateReferencedCopy();
    }
}
