using Newtonsoft.Json;

namespace Valsafen
{
    /// <summary>
    /// Reads JSON into the parser's plain classes: public fields by name, members the class
    /// lacks are ignored, and fields absent from the JSON keep their initialisers.
    /// </summary>
    internal static class JsonHelper
    {
        public static T Deserialize<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
