/*
 * Data for a model's animations, holding the file reference read from JSON.
 */
namespace Valsafen
{
    public class AnimationsJson
    {
        public string file;
    }
}
