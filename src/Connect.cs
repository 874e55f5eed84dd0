/*
 * Adds three Visual Studio commands: one rewrites every matching file in the loaded projects as
 * UTF-8 without a byte order mark, one does the same for the active document, and one opens the
 * options dialog. OnConnection builds the full command names, and ReRenderUI registers the
 * commands and places their buttons. Exec picks a command by its full name after InitData
 * refreshes the solution and project data. For the project-wide command, a regex built from the
 * nearest config's extensions is run over each project file's text, and each match becomes a path
 * that EncodeFile reads and writes back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using Extensibility;
using EnvDTE;
using Microsoft.VisualStudio.CommandBars;
using System.IO;
using System.Text.RegularExpressions;

namespace VSEncoder
{
    public class Connect : IDTExtensibility2, IDTCommandTarget
    {
        /// <summary>
        /// Names of the host's command bars that receive the buttons; the Tools bar is looked up as
        /// a popup under the menu bar rather than directly.
        /// </summary>
        const string VS_STANDARD_COMMANDBAR_NAME = "Standard";
        const string VS_MENUBAR_COMMANDBAR_NAME = "MenuBar";
        const string VS_TOOLS_COMMANDBAR_NAME = "Tools";
        const string VS_CODE_WINDOW_COMMANDBAR_NAME = "Code Window";
        /// <summary>
        /// Short command names; on their own they never match cmdName, because the host reports
        /// names prefixed with the add-in's ProgID.
        /// </summary>
        const string STANDART_PANEL_COMMAND_NAME = "SaveAs";
        const string TOOLS_COMMAND_NAME = "SaveAsOptions";
        const string CODE_COMMAND_NAME = "SaveAsCurrentFile";
        const string STANDART_PANEL_COMMAND_CAPTION = "Save As";
        const string TOOLS_COMMAND_CAPTION = "Save As Options";
        const string CODE_COMMAND_CAPTION = "Save As Current File";
        const string STANDART_PANEL_COMMAND_TOOLTIP = "Save with specific encoding";
        const string TOOLS_COMMAND_TOOLTIP = "Save with specific encoding options";
        const string CODE_COMMAND_TOOLTIP = "Save with specific encoding current file";
        const string SEPARATOR = ".";
        /// <summary>
        /// Joins ProgID, separator and short name, so a ProgID of A.Connect gives A.Connect.SaveAs,
        /// which is the name that Exec and QueryStatus compare against.
        /// </summary>
        const string COMMAND_NAME_PATTERN = "{0}{1}{2}";
        const string EXTENSIONS_SEPARATOR = "|";
        /// <summary>
        /// The extensions are joined with the pipe separator into the inner group; the outer group
        /// takes word characters, backslashes and dots up to the last dot, as in a relative path
        /// like src\Connect.cs.
        /// </summary>
        const string SUPPORTED_FILE_PATH_PATTERN = @"([\w\\\.]+\.({0}))";
        private AddIn _addInInstance;
        private DTE _applicationObject;
        private CommandBarButton _codeWindowCommandBarButton;
        private CommandBarButton _standardCommandBarButton;
        private CommandBarButton _toolsCommandBarButton;
        private string _standartPanelCommandFullName;
        private string _toolsCommandFullName;
        private string _codeCommandFullName;
        /// <summary>
        /// The user's Personal folder holds the global config, which is tried last when extensions
        /// are looked up.
        /// </summary>
        private readonly string _globalConfigLocation = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        /// <summary>
        /// Reused by EncodeFile for each file and emptied around each use.
        /// </summary>
        private readonly StringBuilder _fileContent = new StringBuilder();
        /// <summary>
        /// Refreshed by InitData on each Exec and handed to the options dialog as the choosable
        /// project locations.
        /// </summary>
        private readonly List<SolutionHighLevelItem> _projects = new List<SolutionHighLevelItem>();
        private SolutionHighLevelItem _solution = new SolutionHighLevelItem();
        /// <summary>
        /// One dialog instance serves both the options command and the extension lookups, so a
        /// lookup leaves its last tried location loaded until Initialize resets it.
        /// </summary>
        private readonly Options _options = new Options();
        /// <summary>
        /// Sets handled only for the three known commands; any other name or execute option leaves
        /// it false for other handlers.
        /// </summary>
        public void Exec(string cmdName, vsCommandExecOption executeOption, ref object varIn, ref object varOut, ref bool handled)
        {
            handled = false;
            if (executeOption == vsCommandExecOption.vsCommandExecOptionDoDefault)
            {
                // Runs first so the options dialog and the config lookup see the solution as it is
                // now, not as it was at load time.
                InitData();
                if (cmdName == _standartPanelCommandFullName)
                {
                    if (_applicationObject.Solution.Projects.Count > 0)
                    {
                        ProcessSolution();
                    }
                    else
                    {
                        MessageBox.Show("Should be loaded at least one project with files.");
                    }
                    handled = true;
                    return;
                }
                if (cmdName == _codeCommandFullName)
                {
                    // With no active document nothing is written, but the command is still
                    // reported as handled.
                    if (_applicationObject.ActiveDocument != null)
                    {
                        EncodeFile(_applicationObject.ActiveDocument.FullName);
                    }
                    handled = true;
                    return;
                }
                if (cmdName == _toolsCommandFullName)
                {
                    // Initialize returns the dialog, so it is shown modally at once; without a
                    // saved solution the solution location is null, which disables that choice in
                    // the dialog.
                    _options.Initialize(_globalConfigLocation, _solution.FilePath, _projects).ShowDialog();
                    handled = true;
                }
            }
        }
        /// <summary>
        /// Collects every path from all projects first and then encodes each one; a match src\A.cs
        /// in C:\P\P.csproj becomes C:\P\src\A.cs, and paths that do not exist are skipped by
        /// EncodeFile.
        /// </summary>
        private void ProcessSolution()
        {
            var filesToEncode = new List<string>();
            foreach (Project project in GetProjects(_applicationObject.Solution.Projects))
            {
                // Entries with no file name, such as solution folders, have no project text to
                // scan.
                if (string.IsNullOrEmpty(project.FileName)) continue;
                string projectRootFolder = Path.GetDirectoryName(project.FileName);
                string projectContent = File.ReadAllText(project.FileName);
                // IgnoreCase lets an extension cs match .CS or .Cs in the project text; each
                // project builds its own pattern because its config may differ.
                var regex = new Regex(GetSupportedFilePathPattern(projectRootFolder), RegexOptions.IgnoreCase | RegexOptions.Multiline);
                MatchCollection matchCollection = regex.Matches(projectContent);
                filesToEncode.AddRange(matchCollection.Cast<Match>().Select(file => string.Format(@"{0}\{1}", projectRootFolder, file.Value)));
            }
            foreach (string file in filesToEncode)
            {
                EncodeFile(file);
            }
        }
        /// <summary>
        /// Yields the given projects and, through the items of solution folders (projects with no
        /// file), the projects nested in them.
        /// </summary>
        private static IEnumerable<Project> GetProjects(System.Collections.IEnumerable projects)
        {
            foreach (Project project in projects)
            {
                yield return project;
                if (!string.IsNullOrEmpty(project.FileName) || project.ProjectItems == null) continue;
                foreach (ProjectItem item in project.ProjectItems)
                {
                    if (item.SubProject == null) continue;
                    // Wraps the sub-project in an array to reuse the enumerable parameter, so
                    // folders nested in folders are walked to any depth.
                    foreach (Project subProject in GetProjects(new[] { item.SubProject })) yield return subProject;
                }
            }
        }
        /// <summary>
        /// Locations are tried as project folder, then solution folder, then global folder, and the
        /// first config with any extension wins; for example, cs and xml give
        /// ([\w\\\.]+\.(cs|xml)).
        /// </summary>
        private string GetSupportedFilePathPattern(string projectRootFolder)
        {
            List<string> extensions = _options.GetExtensions(new[] { projectRootFolder, _solution.FilePath, _globalConfigLocation });
            string supportedFileExtensions = string.Join(EXTENSIONS_SEPARATOR, extensions.ToArray());
            return string.Format(SUPPORTED_FILE_PATH_PATTERN, supportedFileExtensions);
        }
        /// <summary>
        /// Returns true after rewriting an existing file and false when the path does not exist;
        /// read and write errors are not caught here.
        /// </summary>
        private bool EncodeFile(string filePath)
        {
            bool isEncoded = false;
            if (File.Exists(filePath))
            {
                // The shared builder is emptied on entry, so text left by a failed write never
                // reaches the next file.
                _fileContent.Clear();
                // ReadAllText decodes by any byte order mark present and otherwise reads as UTF-8,
                // so the text is fully in memory before the file is truncated below.
                _fileContent.Append(File.ReadAllText(filePath));
                // Append set to false overwrites the file, and UTF8Encoding(false) writes no byte
                // order mark.
                using (TextWriter tw = new StreamWriter(filePath, false, new UTF8Encoding(false)))
                {
                    tw.Write(_fileContent);
                    tw.Close();
                }
                // Clearing afterwards keeps the last file's text from staying referenced by the
                // field.
                _fileContent.Clear();
                isEncoded = true;
            }
            return isEncoded;
        }
        /// <summary>
        /// Sets the status only when no text is requested; other requests leave statusOption
        /// untouched.
        /// </summary>
        public void QueryStatus(string cmdName, vsCommandStatusTextWanted neededText, ref vsCommandStatus statusOption,
                                ref object commandText)
        {
            if (neededText == vsCommandStatusTextWanted.vsCommandStatusTextWantedNone)
            {
                // && binds tighter than ||, so Save As is enabled only while the solution has
                // projects, while the options and current-file commands are always enabled.
                if (cmdName == _standartPanelCommandFullName && _applicationObject.Solution.Projects.Count > 0 ||
                     (cmdName == _toolsCommandFullName ||
                      cmdName == _codeCommandFullName))
                {
                    statusOption = vsCommandStatus.vsCommandStatusEnabled | vsCommandStatus.vsCommandStatusSupported;
                }
                else
                {
                    // Names other than these three are reported as unsupported.
                    statusOption = vsCommandStatus.vsCommandStatusUnsupported;
                }
            }
        }
        /// <summary>
        /// Stores the host and add-in objects before anything else, since the command names depend
        /// on the add-in's ProgID; any failure is shown in a message box rather than thrown to the
        /// host.
        /// </summary>
        public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
        {
            try
            {
                _applicationObject = (DTE)application;
                _addInInstance = (AddIn)addInInst;
                _standartPanelCommandFullName = string.Format(COMMAND_NAME_PATTERN, _addInInstance.ProgID, SEPARATOR, STANDART_PANEL_COMMAND_NAME);
                _toolsCommandFullName = string.Format(COMMAND_NAME_PATTERN, _addInInstance.ProgID, SEPARATOR, TOOLS_COMMAND_NAME);
                _codeCommandFullName = string.Format(COMMAND_NAME_PATTERN, _addInInstance.ProgID, SEPARATOR, CODE_COMMAND_NAME);
                switch (connectMode)
                {
                    // Startup and after-startup loads both place the buttons; UI setup adds
                    // nothing.
                    case ext_ConnectMode.ext_cm_Startup:
                        ReRenderUI();
                        break;
                    case ext_ConnectMode.ext_cm_AfterStartup:
                        ReRenderUI();
                        break;
                    case ext_ConnectMode.ext_cm_UISetup:
                        break;
                }
            }
            catch(Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }
        /// <summary>
        /// Without a saved solution file, both the solution item and the project list are reset, so
        /// stale data from an earlier solution is not offered.
        /// </summary>
        private void InitData()
        {
            if (_applicationObject == null || _applicationObject.Solution == null || 
                string.IsNullOrEmpty(_applicationObject.Solution.FileName))
            {
                _solution = new SolutionHighLevelItem();
                _projects.Clear();
                return;
            }
            // FilePath is the solution's folder, used as the solution config location.
            _solution = new SolutionHighLevelItem
                {
                    Name = _applicationObject.Solution.FullName,
                    FileFullPath = _applicationObject.Solution.FileName,
                    FilePath = Path.GetDirectoryName(_applicationObject.Solution.FileName)
                };
            _projects.Clear();
            foreach (Project project in GetProjects(_applicationObject.Solution.Projects))
            {
                // Projects without a file are left out, so the list holds only real projects
                // reached through any solution folders.
                if (string.IsNullOrEmpty(project.FileName)) continue;
                _projects.Add(new SolutionHighLevelItem
                    {
                        Name = project.Name,
                        FileFullPath = project.FileName,
                        FilePath = Path.GetDirectoryName(project.FileName)
                    });
            }
        }
        public void OnStartupComplete(ref Array custom)
        {

        }
        /// <summary>
        /// Buttons are removed only when the host shuts down or the user unloads the add-in; other
        /// disconnect modes leave them in place.
        /// </summary>
        public void OnDisconnection(ext_DisconnectMode removeMode, ref Array custom)
        {
            try
            {
                switch (removeMode)
                {
                    case ext_DisconnectMode.ext_dm_HostShutdown:
                    case ext_DisconnectMode.ext_dm_UserClosed:
                        if (_standardCommandBarButton != null) 
                            _standardCommandBarButton.Delete(true);
                        if (_codeWindowCommandBarButton != null) 
                            _codeWindowCommandBarButton.Delete(true);
                        if (_toolsCommandBarButton != null) 
                            _toolsCommandBarButton.Delete(true);
                        break;
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }
        public void OnBeginShutdown(ref Array custom)
        {
        }
        public void OnAddInsUpdate(ref Array custom)
        {
        }

        /// <summary>
        /// Reuses commands registered earlier and creates missing ones, then appends a button for
        /// each; a failure at any step is shown and stops the steps after it.
        /// </summary>
        public void ReRenderUI()
        {
            Command standartPanelCommand = null, toolsCommand = null, codeCommand = null;
            // AddNamedCommand takes the context array by reference, so a variable is needed rather
            // than an inline value.
            object[] contextGUIDS = new object[] { };
            try
            {
                // Commands.Item throws when no command has the name, so the empty catch leaves the
                // variable null and the finally block registers the command.
                try
                {
                    standartPanelCommand = _applicationObject.Commands.Item(_standartPanelCommandFullName, -1);
                }
                catch
                {
                }
                finally 
                {
                    if (standartPanelCommand == null)
                    {
                        standartPanelCommand = _applicationObject.Commands.AddNamedCommand(_addInInstance, STANDART_PANEL_COMMAND_NAME,
                                                                                           STANDART_PANEL_COMMAND_CAPTION, STANDART_PANEL_COMMAND_TOOLTIP,
                                                                                           false, 1, ref contextGUIDS);
                    }
                }

                try
                {
                    toolsCommand = _applicationObject.Commands.Item(_toolsCommandFullName, -1);
                }
                catch
                {
                }
                finally
                {
                    if (toolsCommand == null)
                    {
                        toolsCommand = _applicationObject.Commands.AddNamedCommand(_addInInstance, TOOLS_COMMAND_NAME,
                                                                           TOOLS_COMMAND_CAPTION, TOOLS_COMMAND_TOOLTIP, false, 1, ref contextGUIDS);
                    }
                }
                
                try
                {
                    codeCommand = _applicationObject.Commands.Item(_codeCommandFullName, -1);
                }
                catch
                {
                }
                finally
                {
                    if (codeCommand == null)
                    {
                        codeCommand = _applicationObject.Commands.AddNamedCommand(_addInInstance, CODE_COMMAND_NAME,
                                                                          CODE_COMMAND_CAPTION, CODE_COMMAND_TOOLTIP, false, 1, ref contextGUIDS);
                    }
                }

                var commandBars = (CommandBars)_applicationObject.CommandBars;
                CommandBar standardCommandBar = commandBars[VS_STANDARD_COMMANDBAR_NAME];
                CommandBar menuBarCommandBar = commandBars[VS_MENUBAR_COMMANDBAR_NAME];
                // Returns null if the menu bar has no popup named Tools; the access to Controls
                // below then throws, the outer catch shows the error, and the code-window button
                // is not added.
                CommandBar toolsCommandBarPopup = GetCommandBarPopup(menuBarCommandBar, VS_TOOLS_COMMANDBAR_NAME);
                CommandBar codeWindowCommandBar = commandBars[VS_CODE_WINDOW_COMMANDBAR_NAME];

                // Count + 1 places the button after the bar's existing controls.
                _standardCommandBarButton =
                    (CommandBarButton)standartPanelCommand.AddControl(standardCommandBar, standardCommandBar.Controls.Count + 1);
                _standardCommandBarButton.Caption = STANDART_PANEL_COMMAND_CAPTION;
                _standardCommandBarButton.Style = MsoButtonStyle.msoButtonIcon;
                // BeginGroup draws a separator before each added button.
                _standardCommandBarButton.BeginGroup = true;

                _toolsCommandBarButton = (CommandBarButton)toolsCommand.AddControl(toolsCommandBarPopup, toolsCommandBarPopup.Controls.Count + 1);
                _toolsCommandBarButton.Caption = TOOLS_COMMAND_CAPTION;
                _toolsCommandBarButton.BeginGroup = true;

                _codeWindowCommandBarButton = (CommandBarButton)codeCommand.AddControl(codeWindowCommandBar, codeWindowCommandBar.Controls.Count + 1);
                _codeWindowCommandBarButton.Caption = CODE_COMMAND_CAPTION;
                _codeWindowCommandBarButton.BeginGroup = true;
            }
            catch(Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }
        /// <summary>
        /// Scans only the direct controls of the parent bar and returns the first popup whose bar
        /// has the given name, or null if none matches.
        /// </summary>
        private CommandBar GetCommandBarPopup(CommandBar parentCommandBar, string commandBarPopupName)
        {
            CommandBar commandBarPopup = null;
            foreach (CommandBarControl item in parentCommandBar.Controls)
            {
                if (item.Type != MsoControlType.msoControlPopup) continue;
                var currentControl = (CommandBarPopup) item;
                if (currentControl.CommandBar.Name != commandBarPopupName) continue;
                commandBarPopup = currentControl.CommandBar;
                break;
            }
            return commandBarPopup;
        }
    }
}
