using WASenderPro.Core;

namespace WASenderPro.UI;

/// <summary>The views' texts: the same table as <see cref="SR"/>.</summary>
public static class Loc
{
    public static string T(string key, params object[] args) => SR.Get(key, args);
}
