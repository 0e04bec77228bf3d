/*
 * Holds the model JSON's materials table, keyed by string.
 */
using System.Collections.Generic;

namespace Valsafen
{
    public class XrgcMaterialsJson
    {
        public Dictionary<string, XrgcMaterial> materials;
    }
}
