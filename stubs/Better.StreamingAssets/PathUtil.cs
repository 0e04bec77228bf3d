// Stand-in for the BetterStreamingAssets library: its path character check. Not the library's
// code.
namespace Better.StreamingAssets
{
    public static partial class PathUtil
    {
        /// <summary>
        /// False for the characters a streaming-assets path may not hold: " &lt; &gt; | : * ?
        /// and control characters.
        /// </summary>
        public static bool IsValidCharacter(char c)
        {
            return c >= 32 && c != '"' && c != '<' && c != '>' && c != '|' && c != ':' && c != '*' && c != '?';
        }
    }
}
