using System;

namespace Brimerel.Xcalibur.Common.Models
{
    /// <summary>
    /// Base class for objects that release resources through Dispose(bool).
    /// </summary>
    public abstract class DisposableObject : IDisposable
    {
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
