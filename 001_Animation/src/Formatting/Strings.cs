namespace Formatting;

/// <summary>
/// The program's own texts, hidden from a reader: each member stands for one text by its name. The
/// texts themselves are not in this source; each member gives back its own name.
/// </summary>
internal static class Strings
{
    internal static string bR() => nameof(bR);
    internal static string bje() => nameof(bje);
    internal static string GM() => nameof(GM);
    internal static string CXG() => nameof(CXG);
    internal static string CXf() => nameof(CXf);
    internal static string BTc() => nameof(BTc);
    internal static string CR() => nameof(CR);
    internal static string Yj() => nameof(Yj);
}
