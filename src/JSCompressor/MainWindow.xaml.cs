/*
 * Builds a single JavaScript file from an ordered list of source files, then optionally minifies
 * it by running compiler.jar under Java. Paths, licence text and compiler options are collected in
 * the window and can be saved to or loaded from a tagged text settings file. compress writes the
 * combined file on the UI thread, copies every control value into locals, and hands them to
 * runClosureCompiler on a background task. That task reports progress through the OutputWindow's
 * dispatcher. projectFile holds the current settings path and feeds the window title.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Microsoft.Win32;
using System.IO;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace JSCompressor
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The dialogs are created once in the constructor and reused on every click, so their
        /// filters, titles and extensions are set only once.
        /// </summary>
        OpenFileDialog fileLoadDialog, settingLoadDialog;
        SaveFileDialog fileSaveDialog, settingSaveDialog;
        /// <summary>
        /// Path of the settings file in use; an empty path means no project has been opened or
        /// saved yet.
        /// </summary>
        IncludeResource projectFile;

        /// <summary>
        /// Sets up the four dialogs, then the project, then InitializeComponent. projectFile must
        /// exist before setActiveProject runs, because setActiveProject writes through it.
        /// </summary>
        public MainWindow()
        {
            fileLoadDialog = new OpenFileDialog();
            fileLoadDialog.DefaultExt = "js";
            fileLoadDialog.AddExtension = true;
            fileLoadDialog.Title = "Select Javascript Files.";
            fileLoadDialog.Filter = "Javascript Files (*.js)|*.js|All files (*.*)|*.*";
            fileLoadDialog.Multiselect = true;

            fileSaveDialog = new SaveFileDialog();
            fileSaveDialog.DefaultExt = "js";
            fileSaveDialog.AddExtension = true;
            fileSaveDialog.Title = "Save compressed file as...";
            fileSaveDialog.Filter = "Javascript Files (*.js)|*.js|All files (*.*)|*.*";

            settingLoadDialog = new OpenFileDialog();
            settingLoadDialog.DefaultExt = "jcs";
            settingLoadDialog.AddExtension = true;
            settingLoadDialog.Title = "Select Javascript Files.";
            settingLoadDialog.Filter = "JS Compressor Settings (*.jcs)|*.jcs";

            settingSaveDialog = new SaveFileDialog();
            settingSaveDialog.DefaultExt = "jcs";
            settingSaveDialog.AddExtension = true;
            settingSaveDialog.Title = "Save compressed file as...";
            settingSaveDialog.Filter = "JS Compressor Settings (*.jcs)|*.jcs";

            projectFile = new IncludeResource("");

            setActiveProject("");

            InitializeComponent();
        }

        /// <summary>
        /// Stores the path and rebuilds the title from projectFile's ToString, which shows only the
        /// file name. For example, "C:\p\site.jcs" gives "JS Compressor site.jcs", and an empty
        /// path leaves "JS Compressor ".
        /// </summary>
        private void setActiveProject(string name) {
            projectFile.Filename = name;
            Title = "JS Compressor " + projectFile;
        }

        /// <summary>
        /// Returns only the file name, not the full path; an empty string means there is no
        /// project.
        /// </summary>
        public string getActiveProject() {
            return projectFile.ToString();
        }

        /// <summary>
        /// Multiselect is on, so each chosen file is appended to the end of the include list in the
        /// order the dialog returns them. A cancelled dialog adds nothing.
        /// </summary>
        private void includeButton_Click(object sender, RoutedEventArgs e)
        {
            Nullable<bool> result = fileLoadDialog.ShowDialog();
            if (result == true)
            {
                foreach (string file in fileLoadDialog.FileNames)
                {
                    includeList.Items.Add(new IncludeResource(file));

                }
            }
        }

        /// <summary>
        /// FileName is cleared first so the shared save dialog does not open with the path last
        /// chosen for the other output field.
        /// </summary>
        private void selectOutputButton_Click(object sender, RoutedEventArgs e)
        {
            fileSaveDialog.FileName = "";
            Nullable<bool> result = fileSaveDialog.ShowDialog();
            if (result == true)
            {
                outputFileName.Text = fileSaveDialog.FileName;
            }
        }

        /// <summary>
        /// Picks the target of the minified output. Leaving this field empty makes compress stop
        /// after writing the combined file.
        /// </summary>
        private void compressFileButton_Click(object sender, RoutedEventArgs e)
        {
            fileSaveDialog.FileName = "";
            Nullable<bool> result = fileSaveDialog.ShowDialog();
            if ( result == true )
            {
                compressFileName.Text = fileSaveDialog.FileName;
            }
        }

        /// <summary>
        /// Does nothing when there is no selection (-1) or the item is already first. For example,
        /// the item at index 2 is removed and then reinserted at index 1.
        /// </summary>
        private void moveUpButton_Click(object sender, RoutedEventArgs e)
        {
            int index = includeList.SelectedIndex;
            object selected = includeList.SelectedItem;

            if ( index == -1 || index == 0 ) {
                return;
            }

            // Removal comes first so that index - 1 refers to the list without the item.
            // Reselecting it and focusing the list lets repeated clicks keep moving the same item.
            includeList.Items.Remove(selected);
            includeList.Items.Insert(index - 1, selected);
            includeList.SelectedItem = selected;
            includeList.Focus();
        }

        /// <summary>
        /// Mirror of moveUp: stops at no selection or at the last index (Count - 1). For example,
        /// the item at index 1 of 4 ends up at index 2.
        /// </summary>
        private void moveDownButton_Click(object sender, RoutedEventArgs e)
        {
            int index = includeList.SelectedIndex;
            object selected = includeList.SelectedItem;

            if (index == -1 || index == includeList.Items.Count-1) {
                return;
            }

            includeList.Items.Remove(selected);
            includeList.Items.Insert(index + 1, selected);
            includeList.SelectedItem = selected;
            includeList.Focus();
        }

        private void compressButton_Click(object sender, RoutedEventArgs e)
        {
            compress();
        }

        /// <summary>
        /// Requires an output filename. Include files are concatenated in list order, which is why
        /// the move buttons matter.
        /// </summary>
        private void compress() {
            if (outputFileName.Text.Length <= 0) {
                MessageBox.Show("Please include the output filename.");
                return;
            }

           OutputWindow ow = new OutputWindow("Beginning JS Compression\n");
           ow.Show();

           ow.addTextLine("creating output file...");

            // Opening the StreamWriter creates or overwrites the output file. Each include is
            // copied line by line, so every line ends with a newline even if the source's last
            // line did not.
            using(StreamWriter outfile = new StreamWriter(outputFileName.Text)) {
                foreach (IncludeResource x in includeList.Items) {
                    using (StreamReader reader = new StreamReader(x.Filename))
                    {
                        // The licence block is written before every included file, not once per
                        // output, so n includes give n copies.
                        outfile.WriteLine("/*");
                        outfile.WriteLine( licenceText.Text );
                        outfile.WriteLine("*/");
                        string line;
                        while ((line = reader.ReadLine()) != null) {
                            outfile.WriteLine(line);
                        }
                    }
                }
            }

            ow.addTextLine(outputFileName.Text + " has been created!");

            if (compressFileName.Text.Length > 0)
            {
                // Chooses the first checked option and falls back to the last choice. For example,
                // with neither advanced nor simple checked the level is WHITESPACE_ONLY.
                string compilationLevel = (advancedOptimization.IsChecked == true) ? "ADVANCED_OPTIMIZATIONS" : (simpleOptimization.IsChecked == true) ? "SIMPLE_OPTIMIZATIONS" : "WHITESPACE_ONLY";
                string warningLevel = (quietWarning.IsChecked == true) ? "QUIET" : (defaultWarning.IsChecked == true) ? "DEFAULT" : "VERBOSE";
                // Summary detail maps never to "0", error to "1" and anything else to "3". These
                // values are passed straight to --summary_detail_level.
                string summaryDetail = (neverDetail.IsChecked == true) ? "0" : (errorDetail.IsChecked == true) ? "1" : "3";

                // Control values are copied into locals and a List here, on the UI thread, because
                // WPF controls cannot be read from the background task started below.
                string outputFile = outputFileName.Text;
                string compressFile = compressFileName.Text;

                List<IncludeResource> externs = externList.Items.OfType<IncludeResource>().ToList();
                string licence = licenceText.Text;

                // The task is not awaited, so compress returns at once and the window stays
                // responsive while Java runs.
                Task.Factory.StartNew(() => runClosureCompiler(ow, compilationLevel, warningLevel, summaryDetail, externs, outputFile, compressFile, licence));
            }
        }

        /// <summary>
        /// Runs on a worker thread. Every OutputWindow update goes through ow.Dispatcher.Invoke,
        /// because the window's text box belongs to the UI thread.
        /// </summary>
        private void runClosureCompiler(OutputWindow ow, string compilationLevel, string warningLevel, string summaryDetail, List<IncludeResource> externFiles, string outputFile, string compressFile, string licence) {
            ow.Dispatcher.Invoke(new Action(() => {
                ow.addTextLine("Readying Closure-Compiler...");
            }), DispatcherPriority.ApplicationIdle);

            try
            {
                // compiler.jar is looked up in the process's current directory, not in the
                // executable's folder. Every path is wrapped in quotes so spaces survive, e.g.
                // -jar "C:\app\compiler.jar" --compilation_level SIMPLE_OPTIMIZATIONS ... --js
                // "C:\out\all.js".
                string args = "-jar \"" + Environment.CurrentDirectory + "\\compiler.jar\" --compilation_level " + compilationLevel + " --warning_level " + warningLevel + " --summary_detail_level " + summaryDetail + " --js \"" + outputFile + "\"";

                // Each extern file adds its own --externs argument; with an empty extern list none
                // are added.
                foreach (IncludeResource x in externFiles)
                {
                    args += " --externs \"" + x.Filename + "\"";
                }

                args += " --js_output_file \"" + compressFile + "\"";

                // Standard output and standard error can only be redirected when UseShellExecute
                // is false. CreateNoWindow keeps a console window from appearing.
                ProcessStartInfo startInfo = new ProcessStartInfo("java", args);
                startInfo.RedirectStandardOutput = true;
                startInfo.RedirectStandardError = true;
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;

                ow.Dispatcher.Invoke(new Action(() => {
                    ow.addTextLine("Closure-Compiler ready. Initiating...");
                }), DispatcherPriority.ApplicationIdle);

                Process cmd = new Process();
                cmd.StartInfo = startInfo;
                cmd.Start();

                // Standard error is drained on a separate task while standard output is read here.
                // If both were read one after the other, the child could block on a full pipe that
                // nobody is reading.
                Task<string> errorReader = Task.Factory.StartNew(() => cmd.StandardError.ReadToEnd());
                string result = cmd.StandardOutput.ReadToEnd();
                string errors = errorReader.Result;
                // The process has closed its streams; wait for it to exit and release its handle.
                cmd.WaitForExit();
                cmd.Dispose();

                ow.Dispatcher.Invoke(new Action(() =>
                {
                    // Shows the compiler's standard output followed by its standard error, with a
                    // newline between them.
                    ow.addTextLine("Complete! Results are as follows:\n" + result + "\n" + errors);
                }), DispatcherPriority.ApplicationIdle);

                ow.Dispatcher.Invoke(new Action(() => {
                    ow.addTextLine("Adding copyright information to compressed file...");
                }), DispatcherPriority.ApplicationIdle);

                // Prepends the licence by writing the comment block and then the compiled file
                // into "<compressFile>.tmp", because a file cannot be prepended to in place.
                using (StreamWriter writer = new StreamWriter(compressFile + ".tmp"))
                {
                    writer.WriteLine("/*");
                    writer.WriteLine(licence);
                    writer.WriteLine("*/");
                    using (StreamReader reader = new StreamReader(compressFile))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            writer.WriteLine(line);
                        }
                    }
                }

                // The original is deleted first, because File.Move throws when the destination
                // already exists. The temporary file then takes its name.
                File.Delete(compressFile);
                File.Move(compressFile + ".tmp", compressFile);

                ow.Dispatcher.Invoke(new Action(() => {
                    ow.addTextLine(compressFile + " has been created!");
                }), DispatcherPriority.ApplicationIdle);
            }
            catch (Exception e)
            {
                Console.WriteLine("An error occurred running the closure compiler:\n" + e.ToString());
                MessageBox.Show("An error occurred running the closure compiler:\n" + e.ToString());
            }
        }

        private void newMenu_Click(object sender, RoutedEventArgs e) {
            createNew();
        }

        /// <summary>
        /// Resets the window to an unnamed project with empty lists and fields. The defaults chosen
        /// are simple optimization, default warnings and error-level summary detail.
        /// </summary>
        private void createNew() {
            setActiveProject("");

            includeList.Items.Clear();
            externList.Items.Clear();

            outputFileName.Text = "";
            compressFileName.Text = "";
            licenceText.Text = "";
            simpleOptimization.IsChecked = true;
            defaultWarning.IsChecked = true;
            errorDetail.IsChecked = true;

        }

        private void openMenu_Click(object sender, RoutedEventArgs e)
        {
            Nullable<bool> result = settingLoadDialog.ShowDialog();
            if (result == true)
            {
                // The form is cleared before loading. loadSettings adds to the lists and appends
                // to the licence text, so stale entries would otherwise remain.
                createNew();
                loadSettings(settingLoadDialog.FileName);
            }
        }

        /// <summary>
        /// Reads the format written by saveSettings. Sections may come in any order and unknown
        /// lines outside sections are ignored. Each opening tag needs its matching closing tag
        /// before the end of the file.
        /// </summary>
        private void loadSettings(string filename)
        {
            setActiveProject(filename);

            using (StreamReader reader = new StreamReader(filename))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // After an inner loop ends, line holds the closing tag. The following section
                    // checks therefore do not match it, and the outer loop reads the next line.
                    if (line.Equals("[includes]")) {
                        while( !(line = reader.ReadLine()).Equals( "[/includes]" ) ) {
                            includeList.Items.Add(new IncludeResource(line));
                        }
                    }

                    if (line.Equals("[externs]"))
                    {
                        while (!(line = reader.ReadLine()).Equals("[/externs]"))
                        {
                            externList.Items.Add(new IncludeResource(line));
                        }
                    }

                    // Every line inside the section overwrites the field, so the last line wins.
                    if ( line.Equals( "[outfile]" ) ) {
                        while( !(line = reader.ReadLine()).Equals( "[/outfile]" ) ) {
                            outputFileName.Text = line;
                        }
                    }

                    if (line.Equals("[compressed]"))
                    {
                        while (!(line = reader.ReadLine()).Equals("[/compressed]"))
                        {
                            compressFileName.Text = line;
                        }
                    }

                    // Each licence line is appended with "\n", so multi-line licences are rebuilt
                    // one line at a time.
                    if (line.Equals("[licence]"))
                    {
                        while (!(line = reader.ReadLine()).Equals("[/licence]"))
                        {
                            licenceText.Text += line + "\n";
                        }

                        // Removes the trailing newline added by the loop. For example, lines "A"
                        // and "B" build "A\nB\n", which becomes "A\nB".
                        licenceText.Text = licenceText.Text.Remove( licenceText.Text.LastIndexOf("\n") );
                    }

                    if (line.Equals("[optimization]"))
                    {

                        // Each recognised keyword checks its radio button; other text in the
                        // section is ignored.
                        while (!(line = reader.ReadLine()).Equals("[/optimization]"))
                        {
                            if (line.Equals("whitespace")) { whitespaceOptimization.IsChecked = true; }
                            if (line.Equals("simple")) { simpleOptimization.IsChecked = true; }
                            if (line.Equals("advanced")) { advancedOptimization.IsChecked = true; }
                        }
                    }

                    if (line.Equals("[warning_level]"))
                    {

                        while (!(line = reader.ReadLine()).Equals("[/warning_level]"))
                        {
                            if (line.Equals("quiet")) { quietWarning.IsChecked = true; }
                            if (line.Equals("default")) { defaultWarning.IsChecked = true; }
                            if (line.Equals("verbose")) { verboseWarning.IsChecked = true; }
                        }
                    }

                    if (line.Equals("[summary_detail]"))
                    {

                        while (!(line = reader.ReadLine()).Equals("[/summary_detail]"))
                        {
                            if (line.Equals("never")) { neverDetail.IsChecked = true; }
                            if (line.Equals("error")) { errorDetail.IsChecked = true; }
                            if (line.Equals("always")) { alwaysDetail.IsChecked = true; }
                        }
                    }

                }
            }
        }

        /// <summary>
        /// With no project path the user is asked where to save. Otherwise the settings are written
        /// straight to the current project file.
        /// </summary>
        private void saveMenu_Click(object sender, RoutedEventArgs e)
        {
            if (projectFile.ToString().Length == 0)
            {
                settingSaveDialog.FileName = projectFile.ToString();
                Nullable<bool> result = settingSaveDialog.ShowDialog();
                if (result == true)
                {
                    saveSettings(settingSaveDialog.FileName);
                }
            }
            else
            {
                    // Filename holds the full path; ToString would give only the file name.
                    saveSettings(projectFile.Filename);
            }
        }



        /// <summary>
        /// The project is renamed before writing, so the title shows the new file even if the write
        /// then fails.
        /// </summary>
        private void saveSettings(string filename) {

            setActiveProject(filename);
            
            using( StreamWriter writer = new StreamWriter(filename) ) {
                // Lists and text fields are written only when non-empty. A section that was
                // skipped leaves the matching control unchanged when the file is loaded.
                if (includeList.Items.Count >= 1)
                {
                    writer.WriteLine("[includes]");
                    foreach (IncludeResource include in includeList.Items)
                    {
                        writer.WriteLine(include.Filename);
                    }
                    writer.WriteLine("[/includes]");
                }

                if (externList.Items.Count >= 1)
                {
                    writer.WriteLine("[externs]");
                    foreach (IncludeResource include in externList.Items)
                    {
                        writer.WriteLine(include.Filename);
                    }
                    writer.WriteLine("[/externs]");
                }

                if (outputFileName.Text.Length > 0)
                {
                    writer.WriteLine("[outfile]");
                    writer.WriteLine(outputFileName.Text);
                    writer.WriteLine("[/outfile]");
                }

                if (compressFileName.Text.Length > 0)
                {
                    writer.WriteLine("[compressed]");
                    writer.WriteLine(compressFileName.Text);
                    writer.WriteLine("[/compressed]");
                }

                if (licenceText.Text.Length > 0)
                {
                    writer.WriteLine("[licence]");
                    writer.WriteLine(licenceText.Text);
                    writer.WriteLine("[/licence]");
                }


                // The three option sections are always written, each with one line for every
                // checked option, using the keywords loadSettings looks for.
                writer.WriteLine("[optimization]");
                if (whitespaceOptimization.IsChecked == true) { writer.WriteLine("whitespace"); }
                if (simpleOptimization.IsChecked == true) { writer.WriteLine("simple"); }
                if (advancedOptimization.IsChecked == true) { writer.WriteLine("advanced"); }
                writer.WriteLine("[/optimization]");

                writer.WriteLine("[warning_level]");
                if (quietWarning.IsChecked == true) { writer.WriteLine("quiet"); }
                if (defaultWarning.IsChecked == true) { writer.WriteLine("default"); }
                if (verboseWarning.IsChecked == true) { writer.WriteLine("verbose"); }
                writer.WriteLine("[/warning_level]");

                writer.WriteLine("[summary_detail]");
                if (neverDetail.IsChecked == true) { writer.WriteLine("never"); }
                if (errorDetail.IsChecked == true) { writer.WriteLine("error"); }
                if (alwaysDetail.IsChecked == true) { writer.WriteLine("always"); }
                writer.WriteLine("[/summary_detail]");
            }

        }

        private void exitMenu_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void aboutMenu_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("JS Compressor\nCopyright (c) 2011, Jordan Example\nLatest revision: 11/22/2011\nversion 0.0.3a");
        }

        /// <summary>
        /// With no selection, SelectedItem is null and the Remove call takes it as its argument.
        /// </summary>
        private void removeButton_Click(object sender, RoutedEventArgs e)
        {
            includeList.Items.Remove(includeList.SelectedItem);
        }

        /// <summary>
        /// Shares the include list's file dialog; clearing FileName keeps earlier selections out of
        /// the dialog's initial state.
        /// </summary>
        private void includeExternButton_Click(object sender, RoutedEventArgs e)
        {
            fileLoadDialog.FileName = "";
            Nullable<bool> result = fileLoadDialog.ShowDialog();
            if (result == true)
            {
                foreach (string file in fileLoadDialog.FileNames)
                {
                    externList.Items.Add(new IncludeResource(file));

                }
            }
        }

        private void removeExternButton_Click(object sender, RoutedEventArgs e)
        {
            externList.Items.Remove(externList.SelectedItem);
        }

        /// <summary>
        /// Keyboard command bindings pass straight to the same handlers as the menu items.
        /// </summary>
        private void saveBinding_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            saveMenu_Click(sender, e);
        }

        private void newBinding_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            createNew();
        }

        private void openBinding_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            openMenu_Click(sender, e);
        }

        /// <summary>
        /// Always prompts, with the current project's file name filled in, and the chosen file
        /// becomes the active project.
        /// </summary>
        private void saveAsMenu_Click(object sender, RoutedEventArgs e)
        {
            settingSaveDialog.FileName = projectFile.ToString();
            Nullable<bool> result = settingSaveDialog.ShowDialog();
            if (result == true)
            {
                saveSettings(settingSaveDialog.FileName);
            }
        }

    }

    /// <summary>
    /// A file path stored in the list boxes and as the project file. Filename gives the full path,
    /// and ToString gives the label shown in the list boxes and the window title.
    /// </summary>
    class IncludeResource {
        private string filename;

        public IncludeResource(string filename) {
            this.filename = filename;
        }

        public override string ToString()
        {
            // An empty path returns an empty string, so a new project's title has no name. Any
            // other path returns just the file name, e.g. "C:\js\app.js" gives "app.js".
            if (filename.Length <= 0) { return ""; }
            FileInfo info = new FileInfo(filename);
            return info.Name;
        }

        public string Filename {
            get { return filename; }
            set { filename = value; }
        }

    }
}
