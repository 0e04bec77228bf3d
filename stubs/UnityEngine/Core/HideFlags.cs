// Stand-in for the Unity engine: UnityEngine.HideFlags. Not Unity's code.
using System;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        HideAndDontSave = 61,
    }
}
