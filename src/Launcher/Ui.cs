/*
 * Holds the launcher's pixel scale, its fonts and its colour palette. Setup reads the scale from
 * --ui-scale or the screen's DPI (144 DPI gives 1.5) and builds the fonts from it. It must run
 * before any window is built, because Px and the fonts depend on it.
 */
using System;
using System.Drawing;

namespace TorteNo.Launcher
{
    /// <summary>The scale, fonts and colours of the launcher's window.</summary>
    static class Ui
    {
        public static float Scale = 1f;
        public static Font Body, Strong, Small, Heading, Title;
        public static readonly Color Back = Color.FromArgb(26, 23, 34), Panel = Color.FromArgb(44, 38, 58),
            Fore = Color.FromArgb(238, 234, 245), Muted = Color.FromArgb(150, 143, 168),
            Accent = Color.FromArgb(255, 176, 64), Warn = Color.FromArgb(140, 96, 18), Error = Color.FromArgb(150, 34, 42);

        public static void Setup()
        {
            // --ui-scale wins over the screen's DPI.
            using (var g = Graphics.FromHwnd(IntPtr.Zero))
                Scale = Program.ShotScale > 0 ? Program.ShotScale : g.DpiX / 96f;
            Body = Font(13);
            Strong = Font(13, FontStyle.Bold);
            Small = Font(11);
            Heading = Font(20, FontStyle.Bold);
            Title = Font(30, FontStyle.Bold);
        }

        /// <summary>Pixels at 96 DPI, scaled.</summary>
        public static int Px(int px) => (int)(px * Scale);

        /// <summary>
        /// Font sizes are in pixels rather than points, and they are not rounded, so Title at scale
        /// 1.5 is 45 px. Px, by contrast, truncates: Px(13) at 1.5 is 19.
        /// </summary>
        static Font Font(int px, FontStyle style = FontStyle.Regular) =>
            new Font(FontFamily.GenericSansSerif, px * Scale, style, GraphicsUnit.Pixel);
    }
}
