/*
 * Maps the application's three notification levels to the icon enums of Windows Forms balloon tips
 * and WPF message boxes, so one level can drive both kinds of notice.
 */
namespace Peltavia.Constants
{
    using System.Windows;
    using System.Windows.Forms;

    /// <summary>
    /// 通知アイコン種別の変換。
    /// </summary>
    public static class DiMessageIconTypeExtensions
    {
        /// <summary>
        /// 通知アイコン種別。
        /// </summary>
        public enum IconType
        {
            Info,
            Warning,
            Error,
        }

        /// <summary>
        /// バルーン通知のアイコン。
        /// </summary>
        public static ToolTipIcon ToToolTipIcon(this IconType iconType)
        {
            switch (iconType)
            {
                case IconType.Warning:
                    return ToolTipIcon.Warning;
                case IconType.Error:
                    return ToolTipIcon.Error;
                // Info and any value outside the enum fall through to the information icon, here
                // and in ToMessageBoxImage.
                default:
                    return ToolTipIcon.Info;
            }
        }

        /// <summary>
        /// メッセージボックスのアイコン。
        /// </summary>
        public static MessageBoxImage ToMessageBoxImage(this IconType iconType)
        {
            switch (iconType)
            {
                case IconType.Warning:
                    return MessageBoxImage.Warning;
                case IconType.Error:
                    return MessageBoxImage.Error;
                default:
                    return MessageBoxImage.Information;
            }
        }
    }
}
