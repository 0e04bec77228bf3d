/*
 * Loads a Matrix4x4 array asynchronously: the request reads bytes for the handle and cache prefix
 * fixed at construction, then MatrixTrackReader decodes them.
 */
using UnityEngine;
using System;
using System.Threading;
using System.Threading.Tasks;
using ModelFormat;

namespace App.Materials
{
    class MatrixLoader : AsyncResourceLoader<Matrix4x4 []>
    {
        /// <summary>
        /// Set once in the constructor and passed with the prefix to every read.
        /// </summary>
        private readonly ResourceHandle _view;
        private readonly string _cachePrefix;

        internal ResourceHandle GetView()
        {
            return _view;
        }

        internal string GetCachePrefix()
        {
            return _cachePrefix;
        }

        public MatrixLoader(string cachePrefix, ResourceHandle view)
        {
            _view = view;
            _cachePrefix = cachePrefix;
        }

        protected override async Task<Matrix4x4 []> LoadAsync(LoadRequest request, CancellationToken ct)
        {
            byte[] bytes = await request.ReadBytesAsync(GetView(), GetCachePrefix(), ct);
            // Checked again after the read, so a cancellation arriving during it skips decoding
            // rather than starting it.
            ct.ThrowIfCancellationRequested();

            return await MatrixTrackReader.DecodeMatricesAsync(bytes, ct);
        }
    }
}
