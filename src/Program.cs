using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ZenraNex
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // Per-Monitor v2 DPI awareness WITHOUT an app manifest. Set before any
            // window exists; processes that are already DPI-aware just return false,
            // which is fine.
            try { App.SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Self-test and demo need two arguments and skip the mutex, so they can run beside a
            // normal instance.
            if (args.Length >= 2 && args[0] == "--selftest") return SelfTest.Run(args);

            if (args.Length >= 2 && args[0] == "--demo")
            {
                App.Demo = true;
                // Demo keeps its settings in a folder next to the demo folder, not in the per-user
                // file.
                App demo = new App(new[] { args[1] }, Path.Combine(args[1] + "_設定", "boxes.txt"), true);
                demo.Start();
                Application.Run(demo);
                return 0;
            }

            string shared = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
            bool mutexOwned;
            Mutex single = new Mutex(true, "ZenraNex.One", out mutexOwned);
            EventWaitHandle wake = new EventWaitHandle(false, EventResetMode.AutoReset, "ZenraNex.Wake");
            // A later launch only signals the running instance through the wake event and exits
            // with 0, so at most one App owns the desktop icons.
            if (!mutexOwned) { wake.Set(); return 0; }

            string state = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SolsavikTools",
                "desktop-boxes.txt");
            // Either Desktop folder (current user's, or Public). Changing the Desktop
            // location with the Properties ▸ Location button moves the target too.
            string personal = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            App app = new App(new[] { personal, shared }, state, true);
            // Crash, unhandled exception and logoff all call Icons(true) so the normal desktop
            // icons come back even when the app does not close normally. An exception on the UI
            // thread is shown, then the program ends with 1.
            Application.ThreadException += (o, e) => { app.Icons(true); MessageBox.Show(e.Exception.Message, "ネコの箱"); Environment.Exit(1); };
            AppDomain.CurrentDomain.UnhandledException += (o, e) => { app.Icons(true); };
            SystemEvents.SessionEnding += (o, e) => { app.Icons(true); };
            app.Start();

            // The wake handle fires on a thread-pool thread. Marshal back onto the
            // WinForms message loop only — never call Forms from a pool thread.
            SynchronizationContext ui = SynchronizationContext.Current
                ?? new WindowsFormsSynchronizationContext();
            ThreadPool.RegisterWaitForSingleObject(wake, (s, t) => ui.Post(x => app.Wake(), null), null, -1, false);

            Application.Run(app);
            // Keeps the mutex reachable until the message loop ends; without it the GC could
            // collect the mutex early, releasing the single-instance lock so a second launch would
            // start another copy.
            GC.KeepAlive(single);
            return 0;
        }
    }
}
