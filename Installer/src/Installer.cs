/*
 * Runs a WPF front end over a separate installer engine window: it reads the engine's state from
 * window properties on that window and sends it button commands. The constructor parses "--name
 * value" arguments and loads localized strings, markup and the logo from embedded resources. It
 * then wires the controls and, outside preview, registers its own window handle on the engine and
 * starts a watchdog copy of the same executable. A DispatcherTimer polls the engine every pollMs
 * and maps its stage property to one visible panel through SetStage, while mirroring progress,
 * path, install mode and running-application prompts. Main either runs this UI or, with
 * "--watchdog", waits for the UI process to end and then makes the engine window visible and
 * activatable again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml.Linq;
using System.Xml;

internal sealed class Installer
{
    /// <summary>
    /// Localized strings for the chosen language only, keyed by id; a later entry with the same id
    /// overwrites an earlier one.
    /// </summary>
    private readonly Dictionary<string, string> text = new Dictionary<string, string>();
    /// <summary>
    /// Command-line options without their "--" prefix; a flag with no following value is stored as
    /// "true".
    /// </summary>
    private readonly Dictionary<string, string> options = new Dictionary<string, string>();
    private Window window;
    /// <summary>
    /// Engine window handle from "--engine"; it stays zero in preview, and every native call keys
    /// its properties on it.
    /// </summary>
    private IntPtr engine;
    /// <summary>
    /// Process that owned the engine window at startup, so Tick can tell when the handle has been
    /// reused by another process.
    /// </summary>
    private uint enginePid;
    private DispatcherTimer timer;
    /// <summary>
    /// Current panel number as reported by the engine; -1 means no stage has been shown yet or the
    /// engine asked the UI to close.
    /// </summary>
    private int stage = -1;
    private bool preview;
    private bool uninstall;
    private bool expanded;
    private bool completing;
    private bool closing;
    private int language = 2052;
    private int pollMs = 100;
    private bool pathSynced;
    private bool awaitingElevation;
    private bool elevationRequested;
    /// <summary>
    /// Nonzero while the engine is asking about running applications; the value picks the message,
    /// and 0 hides the prompt.
    /// </summary>
    private int runningPrompt;
    /// <summary>
    /// Last shown percentage; -1 means nothing is shown, which lets Progress start again from 0
    /// after a reset.
    /// </summary>
    private double progressValue = -1;
    private string folder = "caltetix-platform";

    public Installer(string[] args)
    {
        // For example, "--mode uninstall --preview" yields mode=uninstall and preview=true;
        // "--preview 2" stores "2", which Loaded later reads as the preview stage.
        for (int index = 0; index < args.Length; index++)
        {
            if (args[index].StartsWith("--"))
                options[args[index].Substring(2)] = index + 1 < args.Length && !args[index + 1].StartsWith("--") ? args[++index] : "true";
        }
        preview = options.ContainsKey("preview");
        uninstall = Option("mode", "") == "uninstall";
        // A failed parse leaves language at 0, which matches no string entries, so T falls back to
        // showing the raw ids.
        int.TryParse(Option("language", "2052"), out language);
        int.TryParse(Option("poll", "100"), out pollMs);
        // A failed parse gives 0, which the clamp raises to 50 ms; 5000 becomes 1000.
        pollMs = Math.Max(50, Math.Min(1000, pollMs));
        folder = Option("folder", "caltetix-platform");
        long handle;
        if (long.TryParse(Option("engine", "0"), out handle))
            engine = new IntPtr(handle);
        // Outside preview the UI cannot work without the engine, so construction fails here and
        // Main writes the error file.
        if (!preview && (engine == IntPtr.Zero || !Native.IsWindow(engine))) throw new ArgumentException("A live NSIS engine window is required.");
        if (!preview) Native.GetWindowThreadProcessId(engine, out enginePid);
        Assembly assembly = Assembly.GetExecutingAssembly();
        using (Stream resource = assembly.GetManifestResourceStream("Installer.strings"))
        {
            foreach (XElement item in XDocument.Load(resource).Root.Elements("string"))
                if ((string)item.Attribute("language") == language.ToString())
                    text[(string)item.Attribute("id")] = item.Value;
        }
        using (Stream resource = assembly.GetManifestResourceStream("Installer.xaml"))
        {
            XDocument markup = XDocument.Load(resource);
            // When client-area animation is off, every DoubleAnimation in the markup is cut to
            // zero duration before parsing, so markup storyboards finish at once.
            if (!motion)
            {
                foreach (XElement animation in markup.Descendants(XName.Get("DoubleAnimation", "http://schemas.microsoft.com/winfx/2006/xaml/presentation")))
                    animation.SetAttributeValue("Duration", "0:0:0");
            }
            using (XmlReader reader = markup.CreateReader())
                window = (Window)XamlReader.Load(reader);
        }
        // The window stays invisible until Tick first sees a nonzero engine stage and sets opacity
        // to 1.
        if (!preview) window.Opacity = 0;
        window.FontFamily = new FontFamily(language == 2052 ? "Microsoft YaHei UI" : language == 1028 ? "Microsoft JhengHei UI" : "Segoe UI");
        using (Stream resource = assembly.GetManifestResourceStream("Installer.logo"))
        {
            BitmapImage logo = new BitmapImage();
            logo.BeginInit();
            // OnLoad decodes the whole image before the stream is disposed at the end of the using
            // block; Freeze makes it read-only.
            logo.CacheOption = BitmapCacheOption.OnLoad;
            logo.StreamSource = resource;
            logo.EndInit();
            logo.Freeze();
            Find<Image>("Logo").Source = logo;
        }
        Find<TextBlock>("Caption").Text = T("CaltetixBrandCaption");
        Find<TextBlock>("CustomizeLabel").Text = T("CaltetixCustomize");
        Find<TextBlock>("RunningTitle").Text = T(uninstall ? "CaltetixUninstall" : "CaltetixInstall");
        Find<TextBlock>("RemoveNote").Text = T("CaltetixRemoveInfo");
        Find<CheckBox>("Launch").Content = T("CaltetixRun");
        foreach (string[] item in new[] {
            new[] { "Install", "CaltetixInstallAction" }, new[] { "Browse", "CaltetixBrowseAction" },
            new[] { "Uninstall", "CaltetixUninstallAction" }, new[] { "Keep", "CaltetixCancelAction" },
            new[] { "RunningCancel", "CaltetixCancelAction" }, new[] { "RunningRetry", "CaltetixRetryAction" } })
            Find<Button>(item[0]).Content = T(item[1]);
        AutomationProperties.SetName(Find<Button>("Close"), T("CaltetixWindowClose"));
        AutomationProperties.SetName(Find<Button>("Minimize"), T("CaltetixMinimize"));
        // Automation ids equal the element names, so UI automation can address each control.
        foreach (string id in new[] { "Install", "Customize", "Browse", "Finish", "Uninstall", "Keep", "Close", "Minimize", "Launch", "RunningRetry", "RunningCancel" })
            AutomationProperties.SetAutomationId(Find<DependencyObject>(id), id);
        Click("Install", Start);
        Click("Uninstall", Start);
        Click("Keep", Cancel);
        Click("Close", Cancel);
        Click("Finish", Complete);
        Click("Customize", Expand);
        Click("Browse", Browse);
        // Retry and cancel replies to a running-application prompt are sent as the values 4 and 2.
        Click("RunningRetry", () => RunningDecision(4));
        Click("RunningCancel", () => RunningDecision(2));
        // Mirrors the radio choice into the engine's two mode buttons with BM_SETCHECK (exactly
        // one checked), remembers whether a machine-wide install was chosen so Tick can expect
        // elevation, then presses the engine's control 1.
        Click("ModeNext", () => {
            IntPtr optionWindow = Native.GetProp(engine, "CALTETIX_MODE");
            bool machine = Find<RadioButton>("AllUsers").IsChecked == true;
            Native.SendMessage(Native.GetDlgItem(optionWindow, 1201), 0x00F1, new IntPtr(machine ? 1 : 0), IntPtr.Zero);
            Native.SendMessage(Native.GetDlgItem(optionWindow, 1202), 0x00F1, new IntPtr(machine ? 0 : 1), IntPtr.Zero);
            elevationRequested = machine;
            NativeAction(1);
        });
        Click("Minimize", () => window.WindowState = WindowState.Minimized);
        Find<Grid>("Hero").MouseLeftButtonDown += (s, e) => { if (e.ButtonState == MouseButtonState.Pressed) window.DragMove(); };
        Find<TextBox>("InstallPath").TextChanged += (s, e) => SyncPath();
        // An open running prompt turns a close into a cancel reply. Stage 2 cannot be closed. Any
        // other close that is neither completing nor already closing sends control 2 to the engine
        // once before the window goes away.
        window.Closing += (s, e) => { if (runningPrompt != 0 && !closing) { e.Cancel = true; RunningDecision(2); return; } if (stage == 2) e.Cancel = true; else if (!completing && !closing) { closing = true; NativeAction(2); } };
        window.Closed += (s, e) => { if (timer != null) timer.Stop(); };
        window.PreviewKeyDown += (s, e) => { if (e.Key == Key.Escape) { e.Handled = true; Cancel(); } };
        string testX = Environment.GetEnvironmentVariable("CALTETIX_INSTALLER_TEST_X"), testY = Environment.GetEnvironmentVariable("CALTETIX_INSTALLER_TEST_Y");
        int x, y;
        // Only when both test variables hold integers is the window placed at that screen position
        // without being activated.
        if (int.TryParse(testX, out x) && int.TryParse(testY, out y))
        {
            window.ShowActivated = false;
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.SourceInitialized += (s, e) =>
            {
                IntPtr hwnd = new WindowInteropHelper(window).Handle;
                // Adds WS_EX_NOACTIVATE to the extended style, then moves the window without
                // resizing, changing z-order or activating it.
                Native.SetWindowLong(hwnd, -20, Native.GetWindowLong(hwnd, -20) | 0x08000000);
                Native.SetWindowPos(hwnd, IntPtr.Zero, x, y, 0, 0, 0x0010 | 0x0004 | 0x0001);
            };
        }
        window.Loaded += (s, e) => {
            if (preview)
            {
                Find<TextBox>("InstallPath").Text = @"D:\caltetix-platform";
                int previewStage;
                // A non-numeric preview value, including the plain flag "true", falls back to
                // stage 1.
                if (!int.TryParse(Option("preview", "1"), out previewStage)) previewStage = 1;
                SetStage(previewStage);
                if (previewStage == 2) Progress(46.5);
                if (Option("expanded", "") == "true") Expand();
            }
            else
            {
                timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(pollMs) };
                timer.Tick += Tick;
                timer.Start();
                // The first tick runs at once so the UI does not wait a full interval before
                // reflecting the engine.
                Tick(null, null);
            }
        };
        // A track width change rescales the fill even when the percentage is unchanged, because
        // the fill width is absolute.
        Find<Grid>("Track").SizeChanged += (s, e) => { if (progressValue >= 0) Progress(progressValue, true); };
        // The handle only exists from SourceInitialized on, so the message hook, the ready
        // property and the watchdog start are all set up here.
        if (!preview) window.SourceInitialized += (s, e) =>
        {
            IntPtr hwnd = new WindowInteropHelper(window).Handle;
            HwndSource.FromHwnd(hwnd).AddHook((IntPtr source, int message, IntPtr w, IntPtr l, ref bool handled) => {
                // Message 0x8001 makes the window close without asking the engine: closing stops
                // the Closing handler from sending control 2, and stage -1 stops it from blocking
                // as in stage 2.
                if (message == 0x8001)
                {
                    closing = true; stage = -1; handled = true; window.Close();
                }
                return IntPtr.Zero;
            });
            Native.SetProp(engine, "CALTETIX_UI_READY", hwnd);
            // The argument order here (engine handle at index 1, UI pid at 3, poll at 5) is
            // exactly what Main's watchdog branch indexes.
            ProcessStartInfo watchdog = new ProcessStartInfo(assembly.Location, "--watchdog " + engine.ToInt64() + " --ui-pid " + Process.GetCurrentProcess().Id + " --poll " + pollMs) { UseShellExecute = false, CreateNoWindow = true };
            Process.Start(watchdog);
        };
    }

    private bool motion { get { return SystemParameters.ClientAreaAnimation; } }

    /// <summary>
    /// Returns null when no element has that name or it is not of type T.
    /// </summary>
    private T Find<T>(string name) where T : class { return window.FindName(name) as T; }
    /// <summary>
    /// Missing ids are shown as the id itself rather than failing.
    /// </summary>
    private string T(string name) { string value; return text.TryGetValue(name, out value) ? value : name; }
    private string Option(string name, string fallback) { string value; return options.TryGetValue(name, out value) ? value : fallback; }
    private void Click(string name, Action action) { Find<Button>(name).Click += (s, e) => action(); }
    private void Visible(string name, bool visible) { Find<UIElement>(name).Visibility = visible ? Visibility.Visible : Visibility.Collapsed; }

    /// <summary>
    /// Posts WM_COMMAND for the engine control with this id, and only while that control is
    /// enabled, so a disabled engine button cannot be triggered through the UI. PostMessage returns
    /// without waiting for the engine.
    /// </summary>
    private void NativeAction(int id)
    {
        if (engine == IntPtr.Zero) return;
        IntPtr control = Native.GetDlgItem(engine, id);
        if (Native.IsWindowEnabled(control)) Native.PostMessage(engine, 0x0111, new IntPtr(id), control);
    }
    private void Cancel()
    {
        // While a running prompt is open, Cancel answers it with 2 instead of closing.
        if (runningPrompt != 0)
        {
            RunningDecision(2);
            return;
        }
        if (stage == 2) return;
        closing = true; NativeAction(2); window.Close();
    }
    private void RunningDecision(int decision)
    {
        if (runningPrompt == 0 || preview || engine == IntPtr.Zero) return;
        // Both buttons are disabled so only one reply is written; SetRunningPrompt enables them
        // again once the reply property reads zero.
        Find<Button>("RunningRetry").IsEnabled = false;
        Find<Button>("RunningCancel").IsEnabled = false;
        Native.SetProp(engine, "CALTETIX_RUNNING_REPLY", new IntPtr(decision));
    }
    private void SetRunningPrompt(int prompt)
    {
        // When the prompt is unchanged, the buttons are only re-enabled once the reply property
        // has been cleared to zero.
        if (prompt == runningPrompt)
        {
            if (prompt != 0 && Native.GetProp(engine, "CALTETIX_RUNNING_REPLY") == IntPtr.Zero)
            {
                Find<Button>("RunningRetry").IsEnabled = true;
                Find<Button>("RunningCancel").IsEnabled = true;
            }
            return;
        }
        runningPrompt = prompt;
        Visible("RunningPrompt", prompt != 0);
        if (prompt == 0) return;
        Find<TextBlock>("RunningMessage").Text = T(prompt == 2 ? "CaltetixRunningCheckFailed" : "CaltetixRunningClose");
        Find<Button>("RunningRetry").IsEnabled = true;
        Find<Button>("RunningCancel").IsEnabled = true;
        // A new prompt restores a minimized window and activates it so the question is seen.
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    }
    private void Start()
    {
        // Preview only simulates entering the progress stage, at 4.65%.
        if (preview) { SetStage(2); Progress(4.65); return; }
        // On the setup panel the typed path is pushed to the engine before its control 1 is
        // pressed.
        if (stage == 1) SyncPath();
        NativeAction(1);
    }
    private void Complete()
    {
        // Without a live engine there is nothing to notify, so the window just closes.
        if (preview || !Native.IsWindow(engine))
        {
            completing = true; window.Close(); return;
        }
        IntPtr run = Native.GetProp(engine, "CALTETIX_RUN");
        // Copies the launch checkbox into the engine's run control with BM_SETCHECK before the
        // final command is posted.
        if (run != IntPtr.Zero) Native.SendMessage(run, 0x00F1, new IntPtr(Find<CheckBox>("Launch").IsChecked == true ? 1 : 0), IntPtr.Zero);
        // After a failure (stage 4) the engine gets control 2, otherwise control 1; completing
        // lets Closing and Tick close without reporting an error.
        completing = true; NativeAction(stage == 4 ? 2 : 1);
    }

    private void SyncPath()
    {
        TextBox box = Find<TextBox>("InstallPath");
        string value = box.Text, error = "";
        try
        {
            // Rejects empty, relative, wildcard or bad-character paths, for example "setup" or
            // "D:\a*".
            if (string.IsNullOrWhiteSpace(value) || !Path.IsPathRooted(value) || value.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || value.IndexOf('*') >= 0 || value.IndexOf('?') >= 0)
                throw new ArgumentException();
            string full = Path.GetFullPath(value), root = Path.GetPathRoot(full);
            // The third character must be a separator unless the path is UNC, so "D:x" and "\foo"
            // fail while "\\server\share\x" passes. A bare root such as "D:\" fails because its
            // full path equals its root.
            if (value.Length < 3 || (value[2] != '\\' && value[2] != '/' && !value.StartsWith(@"\\")) || full.TrimEnd('\\') == root.TrimEnd('\\'))
                throw new ArgumentException();
            // Each segment after the root is checked for file-name characters, so "D:\a:b" fails
            // on the colon.
            foreach (string part in full.Substring(root.Length).Split('\\'))
                if (part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new ArgumentException();
        }
        catch { error = T("CaltetixInvalidPath"); }
        Find<TextBlock>("PathError").Text = error;
        Find<TextBlock>("PathSummary").Text = T("CaltetixLocation") + "   " + value;
        bool enabled = error.Length == 0;
        if (!preview && engine != IntPtr.Zero)
        {
            IntPtr edit = Native.GetProp(engine, "CALTETIX_PATH");
            // The engine's path edit receives the text with WM_SETTEXT even when it is invalid;
            // only the Install button is held back.
            if (edit != IntPtr.Zero) Native.SendMessage(edit, 0x000C, IntPtr.Zero, value);
            // Install is enabled only when the path is valid and the engine's own control 1 is
            // enabled.
            enabled = enabled && Native.IsWindowEnabled(Native.GetDlgItem(engine, 1));
        }
        Find<Button>("Install").IsEnabled = enabled;
    }

    private void Expand()
    {
        // Each call toggles; the expanded height 534 leaves room for the path panel, and 440 is
        // the collapsed height.
        expanded = !expanded;
        Visible("PathPanel", expanded);
        Resize(expanded ? 534 : 440);
        System.Windows.Shapes.Path chevron = Find<System.Windows.Shapes.Path>("Chevron");
        chevron.RenderTransformOrigin = new Point(.5, .5);
        chevron.RenderTransform = new RotateTransform(expanded ? 180 : 0);
    }
    private void Resize(double height)
    {
        // Clearing any running height animation first makes the new value take effect; otherwise a
        // held animated value would hide a direct assignment.
        window.BeginAnimation(FrameworkElement.HeightProperty, null);
        if (motion)
            window.BeginAnimation(FrameworkElement.HeightProperty, new DoubleAnimation(height, TimeSpan.FromMilliseconds(180)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        else
            window.Height = height;
    }

    private void Browse()
    {
        using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
        {
            dialog.SelectedPath = Find<TextBox>("InstallPath").Text;
            dialog.Description = T("CaltetixLocation"); dialog.ShowNewFolderButton = true;
            // Wraps the WPF window handle so the Forms dialog opens as its modal child.
            FormsOwner owner = new FormsOwner(new WindowInteropHelper(window).Handle);
            if (dialog.ShowDialog(owner) == System.Windows.Forms.DialogResult.OK)
            {
                // A drive root such as "D:\" keeps its separator, so the combine below stays
                // absolute.
                string selected = Path.GetPathRoot(dialog.SelectedPath) == dialog.SelectedPath ? dialog.SelectedPath : dialog.SelectedPath.TrimEnd('\\');
                // The product folder is appended unless the chosen folder already has that name,
                // compared ignoring case. For example, "D:\Apps" becomes
                // "D:\Apps\caltetix-platform".
                Find<TextBox>("InstallPath").Text = string.Equals(Path.GetFileName(selected), folder, StringComparison.OrdinalIgnoreCase) ? selected : Path.Combine(selected, folder);
            }
        }
    }

    private void Progress(double value, bool layoutChanged = false)
    {
        // NaN or infinite input, such as a progress range that yields infinity, is dropped rather
        // than drawn.
        if (double.IsNaN(value) || double.IsInfinity(value)) return;
        // Clamps to 0..99.99, or 0..100 in stages 3 and 6, and never drops below the last value.
        // For example, 120 in stage 2 becomes 99.99, and 30 after 46.5 stays 46.5.
        value = Math.Max(progressValue, Math.Max(0, Math.Min(stage == 3 || stage == 6 ? 100 : 99.99, value)));
        if (value == progressValue && !layoutChanged) return;
        progressValue = value;
        // Invariant culture keeps a dot decimal, for example "46.50%".
        Find<TextBlock>("Percent").Text = value.ToString("0.00", CultureInfo.InvariantCulture) + "%";
        Grid fill = Find<Grid>("Fill");
        // A 400-pixel track at 46.5% gives a 186-pixel fill.
        double target = Find<Grid>("Track").ActualWidth * value / 100;
        if (motion)
            fill.BeginAnimation(FrameworkElement.WidthProperty, new DoubleAnimation(target, TimeSpan.FromMilliseconds(180)));
        else
        {
            fill.BeginAnimation(FrameworkElement.WidthProperty, null);
            fill.Width = target;
        }
    }
    private void SetStage(int next)
    {
        // Repeated ticks reporting the same stage change nothing, so animations are not restarted.
        if (next == stage) return;
        stage = next;
        if (stage == 2)
        {
            // Resets progressValue to -1 and the fill to zero, because Progress never moves
            // backwards and would otherwise keep a previous run's value.
            progressValue = -1; Grid staleFill = Find<Grid>("Fill");
            staleFill.BeginAnimation(FrameworkElement.WidthProperty, null); staleFill.Width = 0; Progress(0);
        }
        if (stage == 3 || stage == 6) Progress(100);
        // Panels by stage: 1 setup, 2 progress, 3, 4 and 6 result, 5 remove, 7 mode; any other
        // value shows none.
        Visible("Setup", stage == 1); Visible("Progress", stage == 2); Visible("Result", stage == 3 || stage == 4 || stage == 6); Visible("Remove", stage == 5); Visible("Mode", stage == 7);
        Find<Button>("Close").IsEnabled = stage != 2;
        // Stage 1 keeps its current height so an expanded path panel stays open.
        if (stage != 1) Resize(440);
        Find<TextBlock>("ProgressLabel").Text = T(uninstall ? "CaltetixUninstalling" : "CaltetixInstalling");
        // The launch checkbox appears only on success (stage 3) and only when the engine exposes a
        // run control.
        Visible("Launch", stage == 3 && (preview || Native.GetProp(engine, "CALTETIX_RUN") != IntPtr.Zero));
        Visible("ResultNote", stage == 4 || stage == 6);
        Find<TextBlock>("ResultNote").Text = T(stage == 6 ? "CaltetixRemoveComplete" : "CaltetixFailed");
        Find<Button>("Finish").Content = T(stage == 4 ? "CaltetixWindowClose" : stage == 6 ? "CaltetixUninstallFinishAction" : "CaltetixFinishAction");
        // The mode panel copies the labels, check states and enabled state of the engine's two
        // mode buttons, and the engine's control 1 caption without '&' mnemonic markers.
        if (stage == 7)
        {
            IntPtr optionWindow = Native.GetProp(engine, "CALTETIX_MODE");
            Find<RadioButton>("CurrentUser").Content = Native.Text(Native.GetDlgItem(optionWindow, 1202));
            Find<RadioButton>("AllUsers").Content = Native.Text(Native.GetDlgItem(optionWindow, 1201));
            Find<RadioButton>("CurrentUser").IsChecked = Native.SendMessage(Native.GetDlgItem(optionWindow, 1202), 0x00F0, IntPtr.Zero, IntPtr.Zero).ToInt32() == 1;
            Find<RadioButton>("AllUsers").IsChecked = Native.SendMessage(Native.GetDlgItem(optionWindow, 1201), 0x00F0, IntPtr.Zero, IntPtr.Zero).ToInt32() == 1;
            Find<RadioButton>("AllUsers").IsEnabled = Native.IsWindowEnabled(Native.GetDlgItem(optionWindow, 1201));
            Find<Button>("ModeNext").Content = Native.Text(Native.GetDlgItem(engine, 1)).Replace("&", "");
        }
        TranslateTransform sweep = Find<TranslateTransform>("SweepPosition");
        // The looping sweep is stopped on every change and restarted only in stage 2 with motion
        // on.
        sweep.BeginAnimation(TranslateTransform.XProperty, null);
        if (stage == 2 && motion) sweep.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(-100, 600, TimeSpan.FromSeconds(1.8)) { RepeatBehavior = RepeatBehavior.Forever });
        if (motion)
        {
            // The newly shown panel fades in over 180 ms; every stage other than 1, 2, 5 and 7
            // fades in the result panel.
            string name = stage == 1 ? "Setup" : stage == 2 ? "Progress" : stage == 5 ? "Remove" : stage == 7 ? "Mode" : "Result";
            Find<UIElement>(name).BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));
        }
    }

    private void Tick(object sender, EventArgs e)
    {
        uint processId;
        Native.GetWindowThreadProcessId(engine, out processId);
        // A window that no longer exists, or whose handle now belongs to another process, means
        // the engine has ended.
        if (!Native.IsWindow(engine) || processId != enginePid)
        {
            timer.Stop();
            // An expected ending closes quietly; any other ending shows the failure panel with an
            // engine-stopped note.
            if (completing || closing || awaitingElevation || stage == -1 || stage == 6 || stage == 7) window.Close();
            else { SetStage(4); Find<TextBlock>("ResultNote").Text = T("CaltetixEngineStopped"); }
            return;
        }
        SetRunningPrompt(Native.GetProp(engine, "CALTETIX_RUNNING_PROMPT").ToInt32());
        int next = Native.GetProp(engine, "CALTETIX_STAGE").ToInt32();
        // Until the engine publishes a stage, the UI stays invisible and nothing else is mirrored.
        if (next == 0) return;
        // After a machine-wide choice, a hidden engine window is taken as elevation in progress,
        // so the UI hides until the engine is visible again.
        if (elevationRequested && !Native.IsWindowVisible(engine))
        {
            awaitingElevation = true; window.Hide(); return;
        }
        if (awaitingElevation)
        {
            awaitingElevation = false; window.Show();
        }
        window.Opacity = 1;
        SetStage(next);
        if (stage == 1 && !pathSynced)
        {
            IntPtr edit = Native.GetProp(engine, "CALTETIX_PATH");
            // The engine's path is copied into the text box only once, so later typing is not
            // overwritten by later ticks.
            if (edit != IntPtr.Zero) { pathSynced = true; Find<TextBox>("InstallPath").Text = Native.Text(edit); SyncPath(); }
        }
        if (stage == 2)
        {
            IntPtr bar = Native.GetProp(engine, "CALTETIX_PROGRESS");
            if (bar != IntPtr.Zero)
            {
                // PBM_GETRANGE with wParam 1 returns the low limit and with 0 the high limit;
                // PBM_GETPOS returns the position. For example, range 0..30000 at 13950 gives
                // 46.5%.
                long start = Native.SendMessage(bar, 0x0407, new IntPtr(1), IntPtr.Zero).ToInt64();
                long end = Native.SendMessage(bar, 0x0407, IntPtr.Zero, IntPtr.Zero).ToInt64();
                long position = Native.SendMessage(bar, 0x0408, IntPtr.Zero, IntPtr.Zero).ToInt64();
                if (end > start) Progress(100.0 * (position - start) / (end - start));
            }
        }
        if (stage == 4)
        {
            // A non-empty engine status text replaces the generic failure note.
            string detail = Native.Text(Native.GetProp(engine, "CALTETIX_STATUS")); if (!string.IsNullOrWhiteSpace(detail)) Find<TextBlock>("ResultNote").Text = detail;
        }
    }

    [STAThread]
    public static int Main(string[] args)
    {
        try
        {
            // Watchdog arguments are "--watchdog <engine> --ui-pid <pid> --poll <ms>", as built in
            // the constructor.
            if (args.Length >= 6 && args[0] == "--watchdog")
            {
                IntPtr target = new IntPtr(long.Parse(args[1]));
                int parent = int.Parse(args[3]);
                uint owner;
                // The engine's owning process is recorded before waiting, so a reused handle is
                // not touched afterwards.
                Native.GetWindowThreadProcessId(target, out owner);
                // The grace period is ten polls but at least 500 ms; the default poll of 100 gives
                // 1000 ms.
                int timeout = Math.Max(500, int.Parse(args[5]) * 10);
                // GetProcessById throws ArgumentException when the UI process is already gone,
                // which counts as having exited.
                try { Process.GetProcessById(parent).WaitForExit(); } catch (ArgumentException) { }
                Thread.Sleep(timeout);
                uint current;
                Native.GetWindowThreadProcessId(target, out current);
                if (owner != 0 && current == owner && Native.IsWindow(target))
                {
                    // Restores full opacity, removes WS_EX_LAYERED, WS_EX_NOACTIVATE and
                    // WS_EX_TOOLWINDOW, and shows the engine window without activating it, so it
                    // is usable again after the UI ends.
                    Native.SetLayeredWindowAttributes(target, 0, 255, 0x2);
                    Native.SetWindowLong(target, -20, Native.GetWindowLong(target, -20) & ~0x00080000 & ~0x08000000 & ~0x00000080);
                    Native.ShowWindow(target, 8);
                }
                return 0;
            }
            Native.SetProcessDPIAware();
            new Installer(args).Run();
            return 0;
        }
        catch (Exception ex)
        {
            // Any startup or watchdog exception is written to a temp file and the exit code is 1.
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "caltetix-installer-ui-error.txt"), ex.ToString());
            return 1;
        }
    }

    /// <summary>
    /// Blocks until the window closes and the application shuts down.
    /// </summary>
    public void Run() { new Application().Run(window); }

    /// <summary>
    /// Adapts a raw window handle to the owner interface that FolderBrowserDialog.ShowDialog takes.
    /// </summary>
    private sealed class FormsOwner : System.Windows.Forms.IWin32Window
    {
        public IntPtr Handle { get; private set; }
        public FormsOwner(IntPtr h) { Handle = h; }
    }
}
