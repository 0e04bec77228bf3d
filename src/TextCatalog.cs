// The second table of hidden strings: each member returns a neutral token (its own name), never the hidden text.
internal static class TextCatalog
{
    internal static string dA() => "dA";
}
