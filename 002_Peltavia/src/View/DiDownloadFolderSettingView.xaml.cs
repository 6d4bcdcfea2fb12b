/*
 * Lets the user edit the download options held by the model facade: a parent folder, a subfolder
 * layout, whether to create subfolders and whether to download metadata. The constructor loads the
 * current option into the controls, and onOkClick builds a new option from them and closes only if
 * the facade accepts it. The subfolder layout is carried by the radio buttons' Content text. Each
 * label is looked up in one of two label tables, chosen by the flag the subfolder checkbox
 * handlers keep, and those handlers rewrite the labels so they keep matching that table.
 */
using Peltavia.Constants;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static Peltavia.Constants.DiApplicationConstants;

namespace Peltavia.View
{
    /// <summary>
    /// DiDownloadFolderSettingView.xaml 的交互逻辑
    /// </summary>
    public partial class DiDownloadFolderSettingView : Window
    {
        /// <summary>
        /// Maps each subfolder type to its plain radio button label, used for preselection and,
        /// when subfolder creation is off, for turning the checked label back into a type; lookup
        /// is by exact string, so these labels must equal what the buttons show.
        /// </summary>
        private static readonly ReadOnlyCollection<Tuple<DiApplicationConstants.DiSaveSubfolderType, string>> subfolderTypeStringPair
          = new List<Tuple<DiApplicationConstants.DiSaveSubfolderType, string>>
          {
                new Tuple<DiApplicationConstants.DiSaveSubfolderType, string>(DiApplicationConstants.DiSaveSubfolderType.yyyyMMdd, Properties.Resources.DLG_SETTING_SAVE_SUB_FOLDER_YYYYMMDD),
                new Tuple<DiApplicationConstants.DiSaveSubfolderType, string>(DiApplicationConstants.DiSaveSubfolderType.yyyy_MM, Properties.Resources.DLG_SETTING_SAVE_SUB_FOLDER_YYYY_MM),
                new Tuple<DiApplicationConstants.DiSaveSubfolderType, string>(DiApplicationConstants.DiSaveSubfolderType.yyyy_yyyyMMdd , Properties.Resources.DLG_SETTING_SAVE_SUB_FOLDER_YYYY_YYYYMMDD),
                new Tuple<DiApplicationConstants.DiSaveSubfolderType, string>(DiApplicationConstants.DiSaveSubfolderType.yyyy_MM_yyyyMMdd, Properties.Resources.DLG_SETTING_SAVE_SUB_FOLDER_YYYY_MM_YYYYMMDD),
                new Tuple<DiApplicationConstants.DiSaveSubfolderType, string>(DiApplicationConstants.DiSaveSubfolderType.None, Properties.Resources.DLG_SETTING_SAVE_SUB_FOLDER_NONE),
          }.AsReadOnly();

        /// <summary>
        /// Same types with labels prefixed by the sorting rule name and a backslash, matching the
        /// text the buttons show after onSubFolderCheckBoxChecked; for example yyyy_MM pairs with
        /// the sorting rule name, a backslash and the yyyy_MM label.
        /// </summary>
        private static readonly ReadOnlyCollection<Tuple<DiApplicationConstants.DiSaveSubfolderType, string>> sortSubfolderTypeStringPair
          = new List<Tuple<DiApplicationConstants.DiSaveSubfolderType, string>>
          {
                new Tuple<DiApplicationConstants.DiSaveSubfolderType, string>(DiApplicationConstants.DiSaveSubfolderType.yyyyMMdd, Properties.Resources.DLG_SETTING_SORTING_RULE_NAME + "\\" + Properties.Resources.DLG_SETTING_SAVE_SUB_FOLDER_YYYYMMDD),
                new Tuple<DiApplicationConstants.DiSaveSubfolderType, string>(DiApplicationConstants.DiSaveSubfolderType.yyyy_MM, Properties.Resources.DLG_SETTING_SORTING_RULE_NAME + "\\" + Properties.Resources.DLG_SETTING_SAVE_SUB_FOLDER_YYYY_MM),
                new Tuple<DiApplicationConstants.DiSaveSubfolderType, string>(DiApplicationConstants.DiSaveSubfolderType.yyyy_yyyyMMdd , Properties.Resources.DLG_SETTING_SORTING_RULE_NAME + "\\" + Properties.Resources.DLG_SETTING_SAVE_SUB_FOLDER_YYYY_YYYYMMDD),
                new Tuple<DiApplicationConstants.DiSaveSubfolderType, string>(DiApplicationConstants.DiSaveSubfolderType.yyyy_MM_yyyyMMdd, Properties.Resources.DLG_SETTING_SORTING_RULE_NAME + "\\" + Properties.Resources.DLG_SETTING_SAVE_SUB_FOLDER_YYYY_MM_YYYYMMDD),
                new Tuple<DiApplicationConstants.DiSaveSubfolderType, string>(DiApplicationConstants.DiSaveSubfolderType.None, Properties.Resources.DLG_SETTING_SORTING_RULE_NAME + "\\" + Properties.Resources.DLG_SETTING_SAVE_SUB_FOLDER_NONE)
          }.AsReadOnly();

        /// <summary>
        /// Holds only RadioButtons that are direct children of settingArea, captured once in the
        /// constructor; buttons placed elsewhere are never matched or read.
        /// </summary>
        private List<RadioButton> radioButtons;
        /// <summary>
        /// Starts false and is changed only by the subfolder checkbox handlers; onOkClick uses it
        /// both to pick the label table and as the saved flag.
        /// </summary>
        private bool CreateSubFolderIsChecked { get; set; }
        private bool DownloadMetadataIsChecked { get; set; }

        public DiDownloadFolderSettingView()
        {
            InitializeComponent();
            this.Title = Properties.Resources.APP_SHORT_NAME;

            Model.DiDownloadOption downloadOption = Model.DiModelFacade.Instance.CurrentDownloadOption();

            this.FolderPath.Text = downloadOption.ParentFolder;

            radioButtons = settingArea.Children.OfType<RadioButton>().ToList();
            // This runs before the subfolder checkbox is set below, so it compares against the
            // labels the buttons have before the checkbox handlers can prefix them; a stored type
            // with no table entry leaves no button preselected.
            var preSelected = subfolderTypeStringPair.FirstOrDefault(x => x.Item1.Equals(downloadOption.ChildForler));
            if (preSelected != null)
            {
                selectSubfolderType(preSelected.Item2);
            }

            this.CheckboxSubFolder.IsChecked = downloadOption.CreateSubFolderIsChecked;
            this.CheckboxDownloadMeta.IsChecked = downloadOption.DownloadMetadataIsChecked;

            // Sets a non-public static KeyboardNavigation property through reflection so focus
            // rectangles are drawn even for mouse input; being static, it affects every window in
            // the process.
            typeof(KeyboardNavigation).GetProperty("AlwaysShowFocusVisual",
                        System.Reflection.BindingFlags.NonPublic |
                        System.Reflection.BindingFlags.Static).SetValue(null, true, null);

            this.Loaded += DiDownloadFolderSettingView_Loaded;
        }

        private void DiDownloadFolderSettingView_Loaded(object sender, EventArgs e)
        {
            // Asks the native utility whether the foreground window is larger than expected and by
            // how much; only when it reports true is the dialog grown by those deltas.
            bool enlarged = Utilities.DiWindowNativeAPIUtility.GetDiffWindowSize(
                Utilities.DiWindowNativeAPIUtility.GetForegroundWindow(),
                out int width,
                out int height);
            if (enlarged)
            {
                this.Width += width;
                this.Height += height;
                this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
        }

        private void onReferenceClick(object sender, RoutedEventArgs e)
        {
            using (var fbd = new System.Windows.Forms.FolderBrowserDialog())
            {
                // The browser opens at the current path, and the text changes only when the user
                // confirms with OK; the using block disposes the dialog either way.
                fbd.SelectedPath = FolderPath.Text;
                System.Windows.Forms.DialogResult result = fbd.ShowDialog();

                if (result == System.Windows.Forms.DialogResult.OK)
                {
                    FolderPath.Text = fbd.SelectedPath;
                }
            }
        }

        private void onSubFolderCheckBoxChecked(object sender, RoutedEventArgs e)
        {
            this.CreateSubFolderIsChecked = true;
            // These prefixed labels must stay identical to sortSubfolderTypeStringPair, or
            // onOkClick finds no type and leaves ChildForler at the new option's default.
            this.RadioButtonYYYYMMDD.Content = Properties.Resources.DLG_SETTING_SORTING_RULE_NAME + "\\" + Properties.Resources.DLG_SETTING_SAVE_SUB_FOLDER_YYYYMMDD;
            this.RadioButtonYYYYMM.Content = Properties.Resources.DLG_SETTING_SORTING_RULE_NAME + "\\" + Properties.Resources.DLG_SETTING_SAVE_SUB_FOLDER_YYYY_MM;
            this.RadioButtonYYYYYYYYMMDD.Content = Properties.Resources.DLG_SETTING_SORTING_RULE_NAME + "\\" + Properties.Resources.DLG_SETTING_SAVE_SUB_FOLDER_YYYY_YYYYMMDD;
            this.RadioButtonYYYYMMYYYYMMDD.Content = Properties.Resources.DLG_SETTING_SORTING_RULE_NAME + "\\" + Properties.Resources.DLG_SETTING_SAVE_SUB_FOLDER_YYYY_MM_YYYYMMDD;
            this.RadioButtonNone.Content = Properties.Resources.DLG_SETTING_SORTING_RULE_NAME + "\\" + Properties.Resources.DLG_SETTING_SAVE_SUB_FOLDER_NONE;
        }

        private void onSubFolderCheckBoxUnChecked(object sender, RoutedEventArgs e)
        {
            this.CreateSubFolderIsChecked = false;
            // Restores the plain labels subfolderTypeStringPair expects; the checked button keeps
            // its check and only its text changes.
            this.RadioButtonYYYYMMDD.Content = Properties.Resources.DLG_SETTING_SAVE_SUB_FOLDER_YYYYMMDD;
            this.RadioButtonYYYYMM.Content = Properties.Resources.DLG_SETTING_SAVE_SUB_FOLDER_YYYY_MM;
            this.RadioButtonYYYYYYYYMMDD.Content = Properties.Resources.DLG_SETTING_SAVE_SUB_FOLDER_YYYY_YYYYMMDD;
            this.RadioButtonYYYYMMYYYYMMDD.Content = Properties.Resources.DLG_SETTING_SAVE_SUB_FOLDER_YYYY_MM_YYYYMMDD;
            this.RadioButtonNone.Content = Properties.Resources.DLG_SETTING_SAVE_SUB_FOLDER_NONE;
        }
        private void onDownloadMetaCheckBoxChecked(object sender, RoutedEventArgs e)
        {
            this.DownloadMetadataIsChecked = true;
        }

        private void onDownloadMetaCheckBoxUnChecked(object sender, RoutedEventArgs e)
        {
            this.DownloadMetadataIsChecked = false;
        }
        private void onOkClick(object sender, RoutedEventArgs e)
        {
            Model.DiDownloadOption newDownloadOption = new Model.DiDownloadOption();

            newDownloadOption.ParentFolder = FolderPath.Text;

            // Takes the first button in the captured list whose IsChecked is true, rather than
            // false or null.
            RadioButton checkedItem = radioButtons.Find(x => x.IsChecked == true);

            Tuple<DiApplicationConstants.DiSaveSubfolderType, string> code = null;

            // The table must be the one whose text the buttons currently show: with subfolders on,
            // the yyyy_MM button reads the sorting rule name, a backslash and the yyyy_MM label,
            // which only sortSubfolderTypeStringPair contains.
            if (this.CreateSubFolderIsChecked)
            {
                // save with sub folder
                code = sortSubfolderTypeStringPair.FirstOrDefault(x => x.Item2.Equals(checkedItem.Content));
            }
            else
            {
                // save as parent folder
                code = subfolderTypeStringPair.FirstOrDefault(x => x.Item2.Equals(checkedItem.Content));
            }

            // When no table entry matches, ChildForler is not assigned and keeps whatever default
            // DiDownloadOption gives it.
            if (code != null)
            {
                newDownloadOption.ChildForler = code.Item1;
            }
            newDownloadOption.CreateSubFolderIsChecked = this.CreateSubFolderIsChecked;
            newDownloadOption.DownloadMetadataIsChecked = this.DownloadMetadataIsChecked;
            // The dialog stays open when the facade rejects the option, so the user can correct it
            // and retry.
            if (Model.DiModelFacade.Instance.TryUpdateDownloadOption(newDownloadOption))
            {
                this.Close();
            }
        }

        private void onCancelClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void onRadioButtonChecked(object sender, RoutedEventArgs e)
        {
            // Checked is raised only when IsChecked changes, so re-checking an already checked
            // button in selectSubfolderType does not fire this handler again.
            var text = (e.Source as RadioButton).Content as string;
            selectSubfolderType(text);
        }

        private void selectSubfolderType(string contentString)
        {
            // Matching is by Content equality, so two buttons with the same text resolve to the
            // first; no match leaves the selection unchanged.
            RadioButton match = radioButtons.FirstOrDefault<RadioButton>(rb => rb.Content.Equals(contentString));
            if (match != null)
            {
                match.IsChecked = true;
            }
        }
    }
}
