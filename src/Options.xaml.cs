/*
 * Backs a WPF dialog that edits the extension list stored in a vssaveas.config XML file in one of
 * three places: a global folder, the solution folder or a chosen project folder. Setting
 * CurrentConfigLocation loads that location's list into the bound Extensions collection; edits
 * mark the dialog unsaved, and OK or Apply serialize the list back. CheckUnsavedChanges guards
 * each user switch of location, and Cancel, with a confirmation. GetExtensions reuses the same
 * loading to return the first non-empty list among several locations; either it or Initialize may
 * be called first, and whichever comes first builds the window's components.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml.Serialization;

namespace VSEncoder
{
    /// <summary>
    /// Interaction logic for Options.xaml
    /// </summary>
    public partial class Options
    {
        /// <summary>
        /// An empty value means no config is selected.
        /// </summary>
        private string _currentConfigLocation = string.Empty;
        private const string CONFIG_FILE_NAME = "vssaveas.config";
        private const string UNSAVED_CHANGES_MESSAGE = "You have unsaved changes. Do you really want to continue?";
        private const string REMOVE_EXTENSIONS_MESSAGE = "Do you want to remove those extensions?";
        private const string CONFIRM_TITLE = "Confirmation";
        /// <summary>
        /// Bound to the project selector and the extension list by Init, so changes to them show in
        /// the dialog.
        /// </summary>
        public readonly ObservableCollection<SolutionHighLevelItem> Projects = new ObservableCollection<SolutionHighLevelItem>();
        public readonly ObservableCollection<string> Extensions = new ObservableCollection<string>();
        private string _globalConfigLocation;
        private string _solutionConfigLocation;
        /// <summary>
        /// Set by edits and cleared by a successful save, a discard or Initialize; NeedToSave keeps
        /// the label and buttons in step with it.
        /// </summary>
        private bool _needToSave;
        private bool _isInitialized;
        /// <summary>
        /// A location of C:\Sln gives C:\Sln\vssaveas.config.
        /// </summary>
        private string ConfigFullPath { get { return string.Format(@"{0}\{1}", CurrentConfigLocation, CONFIG_FILE_NAME); } }
        private string CurrentConfigLocation
        {
            get { return _currentConfigLocation; }
            // A non-blank value loads its config and enables editing; a blank one hides the three
            // selection markers and empties both Extensions and Projects.
            set
            {
                _currentConfigLocation = value;
                if (!string.IsNullOrWhiteSpace(_currentConfigLocation))
                {
                    LoadConfig();
                    extList.IsEnabled = true;
                    addExtBox.IsEnabled = true;
                    return;
                }
                globalConfigRect.Visibility = Visibility.Hidden;
                solutionConfigRect.Visibility = Visibility.Hidden;
                projectsRect.Visibility = Visibility.Hidden;
                Extensions.Clear();
                Projects.Clear();
            }
        }
        /// <summary>
        /// Returns the dialog itself so the caller can show it at once; each call resets the
        /// selection and reloads the projects.
        /// </summary>
        public Options Initialize(string globalConfigLocation, string solutionConfigLocation, List<SolutionHighLevelItem> projects)
        {
            if (!_isInitialized)
            {
                _isInitialized = true;
                InitializeComponent();
            }
            _globalConfigLocation = globalConfigLocation;
            _solutionConfigLocation = solutionConfigLocation;
            // Drops the location that GetExtensions or an earlier session left, so no config is
            // selected when the dialog opens.
            CurrentConfigLocation = string.Empty;
            // Refills Projects only after the blank location has cleared it, because the setter
            // empties Projects as well.
            Projects.Clear();
            projects.ForEach(Projects.Add);
            Init();
            LoadConfig();
            // Starts with OK and Apply disabled until an edit is made.
            NeedToSave(false);
            return this;
        }
        /// <summary>
        /// Tries the locations in order and returns a copy of the first non-empty list, or an empty
        /// list if none has extensions; for example, an empty project config and a solution config
        /// with cs and xml give cs and xml, and the global folder is not read.
        /// </summary>
        public List<string> GetExtensions(string[] configLocations)
        {
            // Building the components here too allows a lookup to run before the dialog was ever
            // shown.
            if (!_isInitialized)
            {
                _isInitialized = true;
                InitializeComponent();
            }
            List<string> extensions = new List<string>();
            foreach (var configLocation in configLocations)
            {
                // The setter already loads the config; a blank or null location clears Extensions,
                // so it is passed over.
                CurrentConfigLocation = configLocation;
                LoadConfig();
                if (Extensions.Any())
                {
                    // ToList copies the items, so later edits in the dialog do not change the
                    // returned list.
                    extensions = Extensions.ToList();
                    break;
                }
            }
            return extensions;
        }
        /// <summary>
        /// Enables each source button only when its location is set, and the project selector only
        /// when there are projects; adding stays disabled until a config is chosen and text is
        /// typed.
        /// </summary>
        private void Init()
        {
            projectsList.ItemsSource = Projects;
            extList.ItemsSource = Extensions;
            
            globalConfigBtn.IsEnabled = !string.IsNullOrWhiteSpace(_globalConfigLocation);
            solutionConfigBtn.IsEnabled = !string.IsNullOrWhiteSpace(_solutionConfigLocation);
            projectsList.IsEnabled = Projects.Any();
            
            addExtBox.IsEnabled = false;
            addExtBtn.IsEnabled = false;
        }
        /// <summary>
        /// Clears first, so a missing file yields an empty list rather than the previous location's
        /// extensions.
        /// </summary>
        private void LoadConfig()
        {
            Extensions.Clear();
            if (!File.Exists(ConfigFullPath)) return;
            using (Stream reader = new FileStream(ConfigFullPath, FileMode.Open, FileAccess.Read))
            {
                var serializer = new XmlSerializer(typeof(Configuration));
                Extensions.Clear();
                ((Configuration)serializer.Deserialize(reader)).Extensions.ForEach(Extensions.Add);
            }
        }
        private bool SaveConfig()
        {
            try
            {
                // FileMode.Create overwrites the whole file; any failure is shown, returns false
                // and keeps the unsaved flag set.
                using (var fs = new FileStream(ConfigFullPath, FileMode.Create))
                using (var writer = new StreamWriter(fs, new UTF8Encoding()))
                {
                    var serializer = new XmlSerializer(typeof(Configuration));
                    // Wraps the list in Configuration, the same type that LoadConfig deserializes.
                    serializer.Serialize(writer, new Configuration(Extensions));
                    writer.Close();
                }
                NeedToSave(false);
                return true;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
                return false;
            }
        }
        private void WindowMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Lets a left-button drag anywhere on the window move it.
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }
        /// <summary>
        /// The selected value, cast to a string, becomes the config location; a null selection does
        /// nothing, which also covers the reset to -1 by the other two buttons.
        /// </summary>
        private void ProjectsListSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var comboBox = sender as ComboBox;
            if (comboBox != null && comboBox.SelectedValue != null)
            {
                CheckUnsavedChanges(delegate
                {
                    CurrentConfigLocation = (string)comboBox.SelectedValue;
                    // Only one of the three markers is visible, showing which source is being
                    // edited.
                    globalConfigRect.Visibility = Visibility.Hidden;
                    solutionConfigRect.Visibility = Visibility.Hidden;
                    projectsRect.Visibility = Visibility.Visible;
                });
            }
        }
        private void GlobalConfigBtnClick(object sender, RoutedEventArgs e)
        {
            CheckUnsavedChanges(delegate
                {
                    CurrentConfigLocation = _globalConfigLocation;
                    globalConfigRect.Visibility = Visibility.Visible;
                    solutionConfigRect.Visibility = Visibility.Hidden;
                    projectsRect.Visibility = Visibility.Hidden;
                    // Clearing the project selection makes its value null, so the selection
                    // handler ignores that change.
                    projectsList.SelectedIndex = -1;
                });
        }
        private void SolutionConfigBtnClick(object sender, RoutedEventArgs e)
        {
            CheckUnsavedChanges(delegate
                {
                    CurrentConfigLocation = _solutionConfigLocation;
                    globalConfigRect.Visibility = Visibility.Hidden;
                    solutionConfigRect.Visibility = Visibility.Visible;
                    projectsRect.Visibility = Visibility.Hidden;
                    projectsList.SelectedIndex = -1;
                });
        }
        /// <summary>
        /// Hides the dialog only after a successful save; a failed save leaves it open with the
        /// edits kept.
        /// </summary>
        private void OkBtnClick(object sender, RoutedEventArgs e)
        {
            if (SaveConfig())
            {
                Hide();
            }
        }
        /// <summary>
        /// After confirmation, edits are discarded without writing; the next Initialize starts from
        /// what is on disk.
        /// </summary>
        private void CancelBtnClick(object sender, RoutedEventArgs e)
        {
            CheckUnsavedChanges(Hide);
        }
        private void ApplyBtnClick(object sender, RoutedEventArgs e)
        {
            SaveConfig();
        }
        /// <summary>
        /// Adds the text as typed; a duplicate (case-sensitive) is not added again, but the dialog
        /// is still marked unsaved.
        /// </summary>
        private void AddExtBtnClick(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(addExtBox.Text))
            {
                if (!Extensions.Contains(addExtBox.Text))
                {
                    Extensions.Add(addExtBox.Text);
                }
                addExtBox.Clear();
                addExtBox.Focus();
                NeedToSave(true);
            }
        }
        /// <summary>
        /// Removes all selected extensions on Delete after a yes answer; the selection is copied
        /// first, so the removals do not change the collection being looped over.
        /// </summary>
        private void ExtListKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Delete) return;
            var listBox = sender as ListBox;
            if (listBox == null || MessageBox.Show(REMOVE_EXTENSIONS_MESSAGE, CONFIRM_TITLE, MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            List<string> selectedItems = listBox.SelectedItems.Cast<string>().ToList();
            foreach (var item in selectedItems)
            {
                Extensions.Remove(item);
            }
            // Only a non-empty selection marks the dialog unsaved.
            if (selectedItems.Any())
            {
                NeedToSave(true);
            }
            selectedItems.Clear();
        }
        private void AddExtBoxTextChanged(object sender, TextChangedEventArgs e)
        {
            var textBox = sender as TextBox;
            if (textBox != null)
            {
                // The add button follows whether the box holds non-whitespace text.
                addExtBtn.IsEnabled = !string.IsNullOrWhiteSpace(textBox.Text);
            }
        }
        private void NeedToSave(bool needToSave)
        {
            _needToSave = needToSave;
            changedLabel.Visibility = needToSave ? Visibility.Visible : Visibility.Hidden;
            okBtn.IsEnabled = needToSave;
            applyBtn.IsEnabled = needToSave;
        }
        /// <summary>
        /// Runs the action at once when nothing is unsaved; otherwise a no answer keeps the edits
        /// and skips the action, and a yes answer drops the flag and runs it.
        /// </summary>
        private void CheckUnsavedChanges(Action action)
        {
            if (action == null) return;
            if (_needToSave && MessageBox.Show(UNSAVED_CHANGES_MESSAGE, CONFIRM_TITLE, MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            NeedToSave(false);
            action.Invoke();
        }
    }
}
