/*
 * Runs a desktop organizer that scans the desktop folders, sorts their top-level entries into
 * kinds through Logic, shows one BoxForm window per box, and saves boxes, pins, the Fresh flag and
 * removed kinds to a state file. The constructor loads that state and, if asked, starts watchers
 * whose events are gathered on the UI thread into a single Regroup. Before Start runs, Regroup
 * only updates Groups and Boxes; after it, Regroup also refreshes and opens windows. Form actions
 * such as drop, pin and remove come back through callbacks that change Pins or Off, save, and
 * regroup. Desktop icons stay hidden while the app runs and are shown again on exit.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace ZenraNex {
    // 箱をまとめて持つ本体。デスクトップを読み、箱の窓を出し、しるしファイルに書く
    internal class App : ApplicationContext {
        [DllImport("user32.dll")] internal static extern bool SetProcessDpiAwarenessContext(IntPtr v);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr FindWindow(string c, string w);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr FindWindowEx(IntPtr p, IntPtr after, string c, string w);
        [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr h, int cmd);

        public static bool Demo, Quiet; // Demo: デスクトップのアイコンに触らない。Quiet: ダイアログを出さない

        public List<Box> Boxes;
        public Dictionary<string, string> Pins = new Dictionary<string, string>(); // ファイル名 → 決めた箱の種類
        public List<string> Off = new List<string>(); // 外した種類
        public bool Fresh;
        public Dictionary<string, List<string>> Groups = new Dictionary<string, List<string>>(); // 種類 → 中の物

        readonly string[] desktops;
        readonly string stateFile;
        readonly List<BoxForm> forms = new List<BoxForm>();
        readonly List<FileSystemWatcher> watchers = new List<FileSystemWatcher>();
        System.Windows.Forms.Timer later;
        NotifyIcon tray;
        bool started;

        public App(string[] desktops, string stateFile, bool watch) {
            this.desktops = desktops;
            this.stateFile = stateFile;
            // Load fills Pins and Off in place and sets Fresh. A missing state file is passed as
            // null.
            Boxes = Logic.Load(File.Exists(stateFile) ? File.ReadAllText(stateFile) : null, Pins, out Fresh, Off);
            if (!watch) return;
            // 見張りの知らせは別のスレッドで来るので、画面のスレッドへ渡してまとめて読み直す
            var ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
            later = new System.Windows.Forms.Timer { Interval = 400 };
            later.Tick += delegate { later.Stop(); Regroup(); };
            // Each event posts to the UI thread and restarts the 400 ms timer. A burst of creates
            // and renames therefore produces one Regroup, 400 ms after the last event.
            FileSystemEventHandler poke = delegate { ui.Post(x => { later.Stop(); later.Start(); }, null); };
            foreach (var d in desktops.Where(Directory.Exists)) {
                var w = new FileSystemWatcher(d) { NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName };
                // Renamed uses its own event-args type, so it is wrapped to reach the shared
                // handler.
                w.Created += poke; w.Deleted += poke; w.Renamed += (o, e) => poke(o, e);
                w.EnableRaisingEvents = true;
                watchers.Add(w);
            }
        }

        // フォルダのすぐ下の物（ないフォルダ・空の場所は飛ばす）
        public static List<Entry> Scan(string[] folders) {
            var entries = new List<Entry>();
            foreach (var d in folders.Where(Directory.Exists))
                foreach (var i in new DirectoryInfo(d).EnumerateFileSystemInfos()) {
                    if (Logic.Skip(i.Name, (i.Attributes & FileAttributes.Hidden) != 0)) continue;
                    // Time is the later of the creation and last-write times. A file created on
                    // Monday and edited on Wednesday gets Wednesday.
                    entries.Add(new Entry { Path = i.FullName, IsDir = i is DirectoryInfo, Time = i.CreationTime > i.LastWriteTime ? i.CreationTime : i.LastWriteTime });
                }
            return entries;
        }

        // 仕分け直す。まだ箱のない種類は今ある箱のあとに箱を足す
        public void Regroup() {
            Groups = Logic.Assign(Scan(desktops), Pins, DateTime.Now, Fresh);
            // Route gets the kinds that already have boxes and the removed kinds. It returns the
            // names that still need a box, and Place gives those names positions.
            var added = Place(Logic.Route(Groups, Boxes.Select(b => b.Kind).ToList(), Off));
            Boxes.AddRange(added);
            // Before Start there are no forms. Start opens every box, including the ones added
            // here.
            if (!started) return;
            foreach (var f in forms) f.Fill();
            added.ForEach(Open);
        }

        // 新しい箱は今ある箱の並びの続きに置く
        List<Box> Place(List<string> names) {
            var a = Screen.PrimaryScreen.WorkingArea;
            // Layout runs over all names, existing boxes first, and then the existing count is
            // skipped. With 3 boxes and 2 new names, Layout places 5, and only the last 2 are
            // returned as new boxes.
            return Logic.Layout(Boxes.Select(b => b.Name).Concat(names), a.Left, a.Top, a.Right, a.Bottom).Skip(Boxes.Count).ToList();
        }

        public List<string> Items(Box b) {
            // A folder box lists its own folder directly. A sorting box reads Groups from the last
            // Regroup.
            if (b.Folder.Length > 0) return Scan(new[] { b.Folder }).Select(e => e.Path).ToList();
            List<string> l;
            return Groups.TryGetValue(b.Kind, out l) ? l : new List<string>();
        }

        // 箱へ落とした物はその箱に決める。よそにある物はまずデスクトップへ動かす
        public void Drop(string kind, string[] paths) {
            // Pins are keyed by file name alone. Items whose parent folder is not a desktop folder
            // are moved into the first desktop folder first.
            var away = paths.Where(p => !desktops.Any(d => In(p, d))).ToList();
            // Only items that moved successfully are pinned, under their new name. For example, a
            // renamed item is pinned as "a (2).txt".
            foreach (var p in paths.Except(away).Concat(MoveTo(away, desktops[0]))) Pins[Path.GetFileName(p)] = kind;
            Save();
            Regroup();
        }

        public void PinTo(string path, string kind) {
            Pins[Path.GetFileName(path)] = kind;
            Save();
            Regroup();
        }

        public void ToDesk(List<string> paths) { MoveTo(paths, desktops[0]); }

        // 仕分け箱を外すとその種類は「その他」へ。フォルダ箱は箱だけ消える
        public void Remove(Box b) {
            // Adding the kind to Off only once keeps the list free of duplicates. Regroup then
            // runs with the updated Off.
            if (b.Folder.Length == 0 && !Off.Contains(b.Kind)) Off.Add(b.Kind);
            Boxes.Remove(b);
            var f = forms.FirstOrDefault(x => x.B == b);
            if (f != null) { forms.Remove(f); f.Close(); }
            Regroup();
            Save();
        }

        static bool In(string path, string folder) {
            // Only the immediate parent folder is compared, ignoring case, so an item in a
            // subfolder counts as being elsewhere.
            return String.Equals(Path.GetDirectoryName(path), folder, StringComparison.OrdinalIgnoreCase);
        }

        // フォルダへ動かす。同じ名前があれば (2) (3)…。動かせない物は飛ばして残りを動かす
        public static List<string> MoveTo(List<string> paths, string folder) {
            var moved = new List<string>();
            foreach (var p in paths) {
                // Counted as moved without touching the disk.
                if (In(p, folder)) { moved.Add(p); continue; } // もうそこにある
                try {
                    // The free-name check counts both files and folders, so a folder with the same
                    // name also forces a new suffix.
                    var to = Logic.Unique(Path.Combine(folder, Path.GetFileName(p)), x => File.Exists(x) || Directory.Exists(x));
                    if (Directory.Exists(p)) Directory.Move(p, to); else File.Move(p, to);
                    moved.Add(to);
                } catch (Exception e) {
                    // A failed item is left out of the returned list. With Quiet set, it is
                    // skipped silently.
                    if (!Quiet) MessageBox.Show(p + "\n" + e.Message, "ネコの箱");
                }
            }
            return moved;
        }

        public void Save() {
            // Creates the state file's folder first, so the first save also works.
            Directory.CreateDirectory(Path.GetDirectoryName(stateFile));
            File.WriteAllText(stateFile, Logic.Save(Boxes, Pins, Fresh, Off));
        }

        public void Start() {
            Regroup();
            started = true;
            Boxes.ForEach(Open);
            var fresh = new ToolStripMenuItem(Logic.Fresh) { Checked = Fresh };
            // The flag changes sorting, so the boxes are regrouped before the new value is saved.
            fresh.Click += delegate { Fresh = !Fresh; fresh.Checked = Fresh; Regroup(); Save(); };
            var menu = new ContextMenuStrip();
            menu.Items.Add("フォルダの箱を足す…", null, delegate { AddFolder(); });
            menu.Items.Add(fresh);
            // Shows the icons again before saving and removing the tray icon, so exiting leaves
            // the desktop usable.
            menu.Items.Add("終了", null, delegate { Icons(true); Save(); tray.Visible = false; ExitThread(); });
            tray = new NotifyIcon { Text = "ネコの箱", Icon = SystemIcons.Application, ContextMenuStrip = menu, Visible = true };
            Icons(false);
        }

        // 箱の窓を出す。箱はそのモニターの中に収める
        void Open(Box b) {
            // The monitor is chosen from the box's rectangle. The clamped position is written back
            // into the Box, so the next Save keeps it.
            var a = Screen.FromRectangle(new Rectangle(b.X, b.Y, b.W, b.H)).WorkingArea;
            var p = Logic.Clamp(b.X, b.Y, b.W, b.H, a.Left, a.Top, a.Right, a.Bottom);
            b.X = p[0]; b.Y = p[1];
            var f = new BoxForm(b, () => Items(b));
            f.Changed = Save;
            f.Removed = () => Remove(b);
            // A drop on a folder box only moves files into that folder. A drop on a sorting box
            // also pins the files to its kind.
            f.Dropped = files => { if (b.Folder.Length > 0) MoveTo(files.ToList(), b.Folder); else Drop(b.Kind, files); };
            f.ToDesk = ToDesk;
            f.PinTo = PinTo;
            f.Kinds = () => Boxes.Where(x => x.Folder.Length == 0).Select(x => x.Kind);
            forms.Add(f);
            f.Show();
        }

        void AddFolder() {
            using (var d = new FolderBrowserDialog()) {
                if (d.ShowDialog() != DialogResult.OK) return;
                // The new folder box is placed after the existing boxes. An empty Kind and a
                // non-empty Folder mark it as a folder box.
                var b = Place(new List<string> { Path.GetFileName(d.SelectedPath) })[0];
                b.Kind = ""; b.Folder = d.SelectedPath;
                Boxes.Add(b);
                Open(b);
                Save();
            }
        }

        // Windows のデスクトップのアイコン（Progman ▸ SHELLDLL_DefView ▸ SysListView32）を出す・隠す
        public void Icons(bool show) {
            if (Demo) return;
            var view = FindWindowEx(FindWindowEx(FindWindow("Progman", null), IntPtr.Zero, "SHELLDLL_DefView", null), IntPtr.Zero, "SysListView32", null);
            // Acts only when the whole window chain is found.
            if (view != IntPtr.Zero) ShowWindow(view, show ? 5 : 0); // 5 = SW_SHOW, 0 = SW_HIDE
        }

        // あとから起動されたとき：読み直して箱を出し直す
        public void Wake() {
            Regroup();
            // Only forms that are still open are shown again. Removed boxes stay removed.
            foreach (var f in forms) { f.Show(); f.Pin(); }
            Icons(false);
        }
    }
}
