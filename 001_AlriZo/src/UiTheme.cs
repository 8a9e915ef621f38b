using System.Drawing;

namespace AlriZo
{
    /// <summary>
    /// Colours and fonts shared by the installer windows and the custom-drawn controls.
    /// </summary>
    internal static class UiTheme
    {
        public static readonly Color Page = Color.FromArgb(246, 248, 251);
        public static readonly Color Text = Color.FromArgb(15, 23, 42);
        public static readonly Color Muted = Color.FromArgb(100, 116, 139);
        public static readonly Color Blue = Color.FromArgb(37, 99, 235);
        public static readonly Color BlueDark = Color.FromArgb(29, 78, 216);
        public static readonly Color Border = Color.FromArgb(226, 232, 240);
        public static readonly Color HeaderSub = Color.FromArgb(191, 219, 254);
        public static readonly Color Warning = Color.FromArgb(180, 83, 9);
        public static readonly Color WarningLight = Color.FromArgb(255, 247, 237);
        public static readonly Color Danger = Color.FromArgb(220, 38, 38);
        public static readonly Color Success = Color.FromArgb(22, 163, 74);

        private const string FontFamilyName = "Microsoft YaHei UI";

        public static Font Font(float size)
        {
            return Font(size, FontStyle.Regular);
        }

        public static Font Font(float size, FontStyle style)
        {
            return new Font(FontFamilyName, size, style);
        }
    }
}
