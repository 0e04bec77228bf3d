using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Valsafen.Tests.Support
{
    /// <summary>
    /// What a test that puts things into the scene holds: the GameObjects it made and the temp
    /// files it wrote. Dispose destroys the one, runs a frame so they go, and deletes the other.
    /// </summary>
    public abstract class SceneTest : IDisposable
    {
        private readonly List<GameObject> created = new List<GameObject>();
        private readonly List<string> files = new List<string>();

        /// <summary>A controller as LoadController left it, with the main camera made for it.</summary>
        protected sealed class Loaded
        {
            public Camera Camera;
            public StreamControllerImplementation Controller;
            public bool Succeeded;
            public Exception Failure;
        }

        public GameObject Make(string name)
        {
            var gameObject = new GameObject(name);
            created.Add(gameObject);
            return gameObject;
        }

        /// <summary>A new temp file path, deleted (if written) by Dispose.</summary>
        protected string TempPath()
        {
            string path = Path.Combine(Path.GetTempPath(), "valsafen-" + GetType().Name + "-" + Guid.NewGuid().ToString("N") + ".vsf");
            files.Add(path);
            return path;
        }

        protected string WriteTemp(byte[] bytes)
        {
            string path = TempPath();
            File.WriteAllBytes(path, bytes);
            return path;
        }

        /// <summary>
        /// As a game does: a main camera, then a GameObject with the controller pointed at path
        /// (configure may set more on it before it starts); runs frames until it reports success
        /// or failure.
        /// </summary>
        protected Loaded LoadController(string path, Action<StreamControllerImplementation> configure = null)
        {
            EngineHost.Start();
            var loaded = new Loaded { Camera = Make("camera").AddComponent<Camera>() };
            loaded.Camera.gameObject.tag = "MainCamera";
            loaded.Controller = Make("model").AddComponent<StreamControllerImplementation>();
            loaded.Controller.modelAddress = path;
            configure?.Invoke(loaded.Controller);
            loaded.Controller.OnLoadSuccess = () => loaded.Succeeded = true;
            loaded.Controller.OnLoadFail = e => loaded.Failure = e;
            EngineHost.RunUntil(() => loaded.Succeeded || loaded.Failure != null, 3000);
            return loaded;
        }

        public void Dispose()
        {
            foreach (GameObject gameObject in created)
            {
                UnityEngine.Object.Destroy(gameObject);
            }
            EngineHost.RunFrame();
            foreach (string file in files)
            {
                File.Delete(file);
            }
        }
    }
}
