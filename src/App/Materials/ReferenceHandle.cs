/*
 * Holds one loaded resource together with the AsyncResourceLoader that produced it. Dispose calls
 * the loader's Release exactly once, since it clears the loader field, and stops the finalizer; a
 * handle collected without Dispose only logs a warning and does not release. The parameterless
 * constructor makes an empty handle whose HasValue is false.
 */
using System;
using UnityEngine;

namespace App.Materials
{
    internal class ReferenceHandle<T0> : IDisposable where T0 : class
    {
        public T0 Value => _result;
        public bool HasValue => _result != null;

        private AsyncResourceLoader<T0> _loader;
        private T0 _result;

        public ReferenceHandle()
        {
            _result = null;
            _loader = null;
        }

        public ReferenceHandle(AsyncResourceLoader<T0> loader, T0 result)
        {
            _result = result ?? throw new ArgumentNullException(nameof(result));
            _loader = loader ?? throw new ArgumentNullException(nameof(loader));
        }

        ~ReferenceHandle()
        {
            if (_loader != null)
                Debug.LogWarning("You forgot to dispose the cached resource. " + typeof(T0).Name);
        }

        public void Dispose()
        {
            _result = null;
            if (_loader != null)
                _loader.Release();
            _loader = null;
            GC.SuppressFinalize(this);
        }
    }
}
