// CmdTexts: the settings window's hidden string table. Its texts are not shipped here;
// each member returns its own name as a placeholder.
namespace CadTools
{
    internal static class CmdTexts
    {
        public static string Close() => nameof(Close);
        public static string Customize() => nameof(Customize);
        public static string IconSize() => nameof(IconSize);
        public static string Reset() => nameof(Reset);
        public static string Save() => nameof(Save);
        public static string Title() => nameof(Title);
        public static string UiHint() => nameof(UiHint);
    }
}
