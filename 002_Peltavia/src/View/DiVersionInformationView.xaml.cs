using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;

namespace Peltavia.View
{
    /// <summary>
    /// DiVersionInformationView.xaml 的交互逻辑
    /// </summary>
    public partial class DiVersionInformationView : Window
    {
        /// <summary>
        /// Read once at construction; the period marker is always added to this base text, never to
        /// the current label, so toggling cannot stack periods.
        /// </summary>
        private readonly string copyright =
            Constants.DiApplicationConstants.ExecutingVersionInfo.LegalCopyright;

        public DiVersionInformationView()
        {
            InitializeComponent();
            this.Title = Properties.Resources.DLG_ABOUT_TITLE;

            this.Version.Text = "Version:  " + Constants.DiApplicationConstants.ExecutingVersionInfo.FileVersion;
            this.Copyright.Text = copyright;
            // At open time the period reflects the saved OutputLog setting, not whether logging is
            // currently running.
            if (Properties.Settings.Default.OutputLog)
            {
                this.Copyright.Text = copyright + ".";
            }

            typeof(KeyboardNavigation).GetProperty("AlwaysShowFocusVisual",
                        System.Reflection.BindingFlags.NonPublic |
                        System.Reflection.BindingFlags.Static).SetValue(null, true, null);

            this.Loaded += DiVersionInformationView_Loaded;
        }

        private void DiVersionInformationView_Loaded(object sender, RoutedEventArgs e)
        {
            bool enlarged = Utilities.DiWindowNativeAPIUtility.GetDiffWindowSize(
                Utilities.DiWindowNativeAPIUtility.GetForegroundWindow(),
                out int width,
                out int height);
            if (enlarged)
            {
                this.Width += width;
                this.Height += height;
                // WindowStartupLocation has no effect once the window is shown, so it is
                // recentred on the work area here.
                this.Left = SystemParameters.WorkArea.Left + ((SystemParameters.WorkArea.Width - this.Width) / 2);
                this.Top = SystemParameters.WorkArea.Top + ((SystemParameters.WorkArea.Height - this.Height) / 2);
            }
        }

        private void onAppImageMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Ctrl is tested first, so Ctrl+Shift+click toggles logging rather than opening the
            // folder.
            if ((System.Windows.Forms.Control.ModifierKeys &
                System.Windows.Forms.Keys.Control) == System.Windows.Forms.Keys.Control)
            {
                // The branch follows the log utility's current running state, not the saved
                // setting.
                if (Utilities.DiLogUtility.IsWriteLog)
                {
                    try
                    {
                        Properties.Settings.Default.OutputLog = false;
                        Properties.Settings.Default.Save();
                    }
                    catch (Exception except)
                    {
                        // The save error is written before Terminate, while the log is still
                        // running.
                        Utilities.DiLogUtility.WriteLog(
                            Utilities.DiLogUtility.LogCategory.Error,
                            except.ToString(),
                            true);
                    }

                    Utilities.DiLogUtility.Terminate();

                    this.Copyright.Text = copyright;
                }
                else
                {
                    // A failed save is ignored here, so logging still starts for this session even
                    // though the setting may not persist.
                    try
                    {
                        Properties.Settings.Default.OutputLog = true;
                        Properties.Settings.Default.Save();
                    }
                    catch (Exception)
                    {
                    }

                    Utilities.DiLogUtility.Initialize();

                    this.Copyright.Text = copyright + ".";
                }
            }
            else if ((System.Windows.Forms.Control.ModifierKeys &
                System.Windows.Forms.Keys.Shift) == System.Windows.Forms.Keys.Shift)
            {
                Process.Start(Utilities.DiLogUtility.LogFolder);
            }
        }

        private void onOkClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
