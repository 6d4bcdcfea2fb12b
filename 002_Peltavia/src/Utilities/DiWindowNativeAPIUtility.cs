/*
 * Calls user32 to get the foreground window and to measure how far a window's border and caption
 * exceed the fixed-frame and caption sizes the system reports.
 */
using System;
using System.Runtime.InteropServices;

namespace Peltavia.Utilities
{
    /// <summary>
    /// user32 の呼び出し。
    /// </summary>
    public static class DiWindowNativeAPIUtility
    {
        private const int SM_CYCAPTION = 4;
        private const int SM_CXFIXEDFRAME = 7;
        private const int SM_CYFIXEDFRAME = 8;

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// ウィンドウの枠とタイトルバーがシステム標準より大きい分（拡大表示などの設定による）。
        /// </summary>
        /// <returns>標準より大きい場合 true</returns>
        public static bool GetDiffWindowSize(IntPtr hWnd, out int width, out int height)
        {
            width = 0;
            height = 0;
            // If either rectangle call fails, both outputs stay 0 and the result is false, the
            // same as for a window with no extra frame.
            if (!GetWindowRect(hWnd, out RECT window) || !GetClientRect(hWnd, out RECT client))
            {
                return false;
            }

            // 実際の枠・タイトルバー = ウィンドウ全体 - クライアント領域
            var frameWidth = (window.Right - window.Left) - (client.Right - client.Left);
            var frameHeight = (window.Bottom - window.Top) - (client.Bottom - client.Top);

            // 標準の固定枠（左右・上下）とタイトルバー
            var standardWidth = 2 * GetSystemMetrics(SM_CXFIXEDFRAME);
            var standardHeight = (2 * GetSystemMetrics(SM_CYFIXEDFRAME)) + GetSystemMetrics(SM_CYCAPTION);

            // Example: a 816x639 window with an 800x600 client gives a 16x39 frame; with fixed
            // frames of 3 and a caption of 23 the standard is 6x29, so width and height are both
            // 10 and the result is true, while a smaller frame clamps to 0.
            width = Math.Max(0, frameWidth - standardWidth);
            height = Math.Max(0, frameHeight - standardHeight);
            return width > 0 || height > 0;
        }

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetClientRect(IntPtr hWnd, out RECT rect);

        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int index);

        /// <summary>
        /// Four ints in sequential layout, in this order, match the native RECT; reordering the
        /// fields would scramble the marshaled values.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }
}
