// Stand-in for the BetterStreamingAssets library: the members the project calls, reading the
// files under Application.streamingAssetsPath directly. Not the library's code.
using System;
using System.IO;
using UnityEngine;

namespace Better.StreamingAssets
{
    public static class BetterStreamingAssets
    {
        private static string root;

        /// <summary>
        /// The folder the relative paths are resolved in.
        /// </summary>
        public static string Root
        {
            get
            {
                if (root == null)
                {
                    throw new InvalidOperationException();
                }
                return root;
            }
        }

        /// <summary>
        /// Must run before the other members; running it again picks up the current folder.
        /// </summary>
        public static void Initialize()
        {
            root = Application.streamingAssetsPath;
        }

        /// <summary>
        /// Whether a file exists at the path, relative to the streaming assets.
        /// </summary>
        public static bool FileExists(string path)
        {
            return File.Exists(GetFullPath(path));
        }

        /// <summary>
        /// Opens the file at the path, relative to the streaming assets, for reading.
        /// </summary>
        public static Stream OpenRead(string path)
        {
            return new FileStream(GetFullPath(path), FileMode.Open, FileAccess.Read, FileShare.Read, 4096, true);
        }

        private static string GetFullPath(string path)
        {
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }
            return Path.Combine(Root, path.TrimStart('/', '\\'));
        }
    }
}
