using System.IO;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace App.Materials
{
    /// <summary>
    /// Loads one texture view of the container (PNG, JPEG or KTX2) into a Texture2D. The
    /// texture is shared by every material that uses it and destroyed with the last release.
    /// </summary>
    internal class GeometryData : AsyncResourceLoader<Texture2D>
    {
        private readonly string _cachePrefix;
        private readonly ResourceHandle _view;
        private Texture2D _texture;

        internal GeometryData(string cachePrefix, ResourceHandle view)
        {
            _cachePrefix = cachePrefix;
            _view = view;
        }

        protected override async Task<Texture2D> LoadAsync(LoadRequest request, CancellationToken ct)
        {
            // The read registers its range on the shared request before the first await.
            byte[] bytes = await request.ReadAsync(_view, _cachePrefix, ct);
            ct.ThrowIfCancellationRequested();

            Texture2D texture = (await BackgroundTasks.LoadTexturesAsync(new[] { bytes }))[0];
            if (texture == null)
            {
                throw new InvalidDataException(_view.Name);
            }
            _texture = texture;

            if (ct.IsCancellationRequested)
            {
                OnLastRelease();
                ct.ThrowIfCancellationRequested();
            }
            return texture;
        }

        protected override void OnLastRelease()
        {
            if (_texture != null)
            {
                if (Application.isPlaying)
                {
                    UnityEngine.Object.Destroy(_texture);
                }
                else
                {
                    UnityEngine.Object.DestroyImmediate(_texture);
                }
                _texture = null;
            }
        }
    }
}
