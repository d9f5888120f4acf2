using System;

namespace Json
{
    /// <summary>
    /// Абстрактный класс, реализющий примитивный <see cref="IDisposable"/>.
    /// </summary>
    public abstract class Disposable : MarshalByRefObject, IDisposable
    {
        /// <summary> Убран потокобезопасный Thread-Safe. Проверка не обязательно. Можно и без sync </summary>
        private volatile bool _isDisposed;
        public bool IsDisposed { get { return _isDisposed; } private set { _isDisposed = value; } }

        protected virtual void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                // The flag is set first, so a second Dispose call does nothing.
                IsDisposed = true;
                if (disposing)
                {
                    // This is skipped when called with disposing false.
                    GC.SuppressFinalize(this);
                }
            }
        }

        protected void CheckDisposed()
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }
        }

        /// <summary>
        /// This is an explicit implementation, so callers dispose through an IDisposable cast or a
        /// using block.
        /// </summary>
        void IDisposable.Dispose()
        {
            Dispose(true);
        }
    }
}
