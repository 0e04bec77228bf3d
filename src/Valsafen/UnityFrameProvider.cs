/*
 * Reports Unity's current frame count through IFrameProvider.
 */
using App.Materials;
using Valsafen;
using UnityEngine;

namespace Valsafen
{
    public class UnityFrameProvider : IFrameProvider
    {
        public int FrameCount => Time.frameCount;
    }
}
