using UnityEngine;
using System;
using System.Threading;
using System.Threading.Tasks;
using ModelFormat;

namespace App.Materials
{
    class MatrixLoader : AsyncResourceLoader<Matrix4x4 []>
    {
        private readonly ResourceHandle _handleManager;
        private readonly string _pathOrQuery;

        /// <summary>
        /// Only returns the stored handle; nothing is released or cleared here.
        /// </summary>
        internal ResourceHandle Release()
        {
            return _handleManager;
        }

        internal string GetPath()
        {
            return _pathOrQuery;
        }

        public MatrixLoader(string pathOrQuery, ResourceHandle handleManager)
        {
            _handleManager = handleManager;
            _pathOrQuery = pathOrQuery;
        }

        protected override async Task<Matrix4x4 []> LoadAsync(LoadRequest handleManager, CancellationToken ct)
        {
            byte[] bytes = await handleManager.ReadBytesAsync(Release(), GetPath(), ct);
            // Stops before decoding if cancellation arrived during the read, even when the read
            // itself returned bytes.
            ct.ThrowIfCancellationRequested();

            return await MatrixTrackReader.DecodeMatricesAsync(bytes, ct);
        }
    }
}
