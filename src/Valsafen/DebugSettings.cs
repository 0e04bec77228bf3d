using System;

namespace Valsafen
{
    /// <summary>
    /// Debug options passed with a model's nodes. None are defined yet.
    /// </summary>
    [Serializable]
    public class DebugSettings
    {
    }
}
