/*
 * Shows one desktop box as a borderless window that stays beneath other windows and lists files as
 * large shell icons. The constructor builds the dragging header, the resize corner and two context
 * menus. For a folder box it also watches the folder: Poke restarts a 400 ms timer whose tick
 * calls Fill, which pulls paths from the source delegate and rebuilds the list from a shared icon
 * cache. Moving, resizing and rolling write the geometry back into B through Save, which raises
 * Changed. Removal, drops, sending to the desktop and moving to another box are handed to the host
 * through the public delegates.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ZenraNex
{
    internal class BoxForm : Form
    {
        /// <summary>
        /// PreserveSig = false turns a failing HRESULT into an exception, which IconOf catches.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
        static extern void SHCreateItemFromParsingName(string p, IntPtr bc,
            [MarshalAs(UnmanagedType.LPStruct)] Guid riid,
            [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory f);

        [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr h);
        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        static extern int SetWindowTheme(IntPtr h, string app, string id);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr FindWindow(string c, string w);
        [DllImport("user32.dll")] static extern IntPtr SetWindowLongPtr(IntPtr h, int i, IntPtr v);
        // A 32-bit user32 exports only SetWindowLong; SetWindowLongPtr exists in the 64-bit one.
        [DllImport("user32.dll")] static extern int SetWindowLong(IntPtr h, int i, int v);
        [DllImport("user32.dll")]
        static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int cx, int cy, uint f);

        /// <summary>
        /// Mirrors the native WINDOWPOS layout so WndProc can read and rewrite the struct behind a
        /// WM_WINDOWPOSCHANGING lParam in place.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct WINDOWPOS
        {
            public IntPtr hwnd, after;
            public int x, y, cx, cy;
            public uint flags;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SHFileOperation(ref SHFILEOPSTRUCT op);

        [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IShellItemImageFactory
        {
            [PreserveSig]
            int GetImage(SIZE sz, int flags, out IntPtr hbmp);
        }

        [StructLayout(LayoutKind.Sequential)]
        struct SIZE { public int cx, cy; }

        /// <summary>
        /// Field order must match the native SHFILEOPSTRUCT; the bool marshals as a 4-byte BOOL.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct SHFILEOPSTRUCT
        {
            public IntPtr hwnd;
            public uint func;
            public string from;
            public string to;
            public ushort flags;
            public bool aborted;
            public IntPtr map;
            public string title;
        }

        public readonly Box B;
        public readonly ListView list;
        /// <summary>
        /// Keyed by full path, ignoring case, and shared by every box. A bitmap is stored at the
        /// size first asked for, so a later call with another size gets that same bitmap.
        /// </summary>
        public static readonly Dictionary<string, Bitmap> Cache =
            new Dictionary<string, Bitmap>(StringComparer.OrdinalIgnoreCase);
        public static readonly Color Back = Color.FromArgb(38, 34, 30);
        public static readonly Color Accent = Color.FromArgb(232, 140, 50);

        private readonly Label head;
        private readonly ImageList icons;
        private readonly Func<List<string>> items;
        private readonly FileSystemWatcher watch;
        private readonly Timer later;
        public Action Changed;
        public Action Removed;
        public Action<string[]> Dropped;
        public Action<List<string>> ToDesk;
        public Action<string, string> PinTo;
        public Func<IEnumerable<string>> Kinds;
        /// <summary>
        /// Shared by moving and sizing: for a move it is the cursor point inside the header, for a
        /// resize it is the point inside the form.
        /// </summary>
        private Point grab;
        private bool moving, sizing;
        /// <summary>
        /// Expanded height, restored when unrolling and saved as B.H while the box is rolled.
        /// </summary>
        private int fullH;

        public bool IsFolderBox { get { return B.Kind.Length == 0; } }
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams p = base.CreateParams;
                // WS_EX_TOOLWINDOW keeps the box out of the taskbar and Alt+Tab; WS_EX_NOACTIVATE
                // keeps clicks from activating it.
                p.ExStyle |= 0x80 | 0x08000000;
                return p;
            }
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Pin();
        }

        /// <summary>
        /// Makes the Progman window the owner through GWLP_HWNDPARENT (-8), if that window is
        /// found. Then sends the box to HWND_BOTTOM with SWP_NOSIZE, SWP_NOMOVE and SWP_NOACTIVATE,
        /// so only its z-order changes.
        /// </summary>
        public void Pin()
        {
            IntPtr d = FindWindow("Progman", null);
            if (d != IntPtr.Zero) { if (IntPtr.Size == 8) { SetWindowLongPtr(Handle, -8, d); } else { SetWindowLong(Handle, -8, d.ToInt32()); } }
            SetWindowPos(Handle, (IntPtr)1, 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0010);
        }

        protected override void WndProc(ref Message m)
        {
            // WM_WINDOWPOSCHANGING: every pending change is forced to HWND_BOTTOM. SWP_NOZORDER is
            // cleared so that insert-after is honoured, so even a click cannot raise the box above
            // other windows.
            if (m.Msg == 0x46)
            {
                WINDOWPOS w = (WINDOWPOS)Marshal.PtrToStructure(m.LParam, typeof(WINDOWPOS));
                w.after = (IntPtr)1;
                w.flags &= ~0x04u;
                Marshal.StructureToPtr(w, m.LParam, false);
            }
            base.WndProc(ref m);
        }

        public BoxForm(Box b, Func<List<string>> source)
        {
            B = b;
            items = source;

            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = Back;
            Opacity = 0.9;
            Padding = new Padding(1, 0, 1, 1);
            Text = "ネコの箱 " + b.Name;
            Bounds = new Rectangle(b.X, b.Y, b.W, b.H);
            fullH = b.H;
            Font = new Font("Yu Gothic UI", 9f);

            // Scales the icon size to the screen DPI: 96 DPI gives 32, 144 DPI gives 48, and it
            // never drops below 32.
            int c = Math.Max(32, LogicalToDeviceUnits(32));
            icons = new ImageList { ColorDepth = ColorDepth.Depth32Bit, ImageSize = new Size(c, c) };

            list = new ListView
            {
                View = View.LargeIcon,
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                MultiSelect = true,
                LabelWrap = true,
                AllowDrop = true,
                ShowItemToolTips = true,
                LargeImageList = icons,
                BackColor = Back,
                ForeColor = Color.White
            };
            list.HandleCreated += delegate
            {
                // If the uxtheme call throws, the list keeps its default look.
                try { SetWindowTheme(list.Handle, "DarkMode_Explorer", null); }
                catch (Exception) { }
            };
            Controls.Add(list);

            head = new Label
            {
                Dock = DockStyle.Top,
                Height = 26,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 0, 0),
                Font = new Font("Yu Gothic UI", 9.5f, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.FromArgb(70, 58, 46),
                Cursor = Cursors.SizeAll
            };
            Controls.Add(head);
            head.MouseDown += delegate(object o, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left) { moving = true; grab = e.Location; }
            };
            head.MouseMove += delegate(object o, MouseEventArgs e)
            {
                // Moves by the cursor's offset from the grab point, snapped to 10 px. For example,
                // Left 100, e.X 57 and grab.X 20 give 137, which snaps to 140.
                if (moving) { Location = new Point(Snap(Left + e.X - grab.X), Snap(Top + e.Y - grab.Y)); }
            };
            // Geometry is saved once, when the drag ends, not on each move.
            head.MouseUp += delegate { if (moving) { moving = false; Save(); } };
            head.DoubleClick += delegate { Roll(!B.Rolled); };

            ContextMenuStrip m = new ContextMenuStrip();
            if (IsFolderBox) { m.Items.Add("フォルダを開く", null, delegate { Open(B.Folder); }); }
            m.Items.Add("名前を変える…", null, delegate
            {
                string n = Ask("箱の名前", B.Name);
                if (!String.IsNullOrWhiteSpace(n)) { B.Name = n.Trim(); Fill(); Save(); }
            });
            m.Items.Add("畳む／広げる（帯をダブルクリックでも）", null, delegate { Roll(!B.Rolled); });
            // The remove item is added for every kind except Logic.Other.
            if (B.Kind != Logic.Other)
            {
                m.Items.Add(new ToolStripSeparator());
                m.Items.Add(IsFolderBox
                    ? "この箱を外す（フォルダとファイルはそのまま）"
                    : "この箱を外す（ファイルはデスクトップのまま。「その他」に出ます）",
                    null, delegate { if (Removed != null) { Removed(); } });
            }
            head.ContextMenuStrip = m;

            ContextMenuStrip lm = new ContextMenuStrip();
            ToolStripMenuItem move = new ToolStripMenuItem("別の箱へ");
            lm.Items.Add("開く", null, delegate { Sel().ForEach(Open); });
            lm.Items.Add("エクスプローラーで場所を表示", null, delegate
            {
                string f = Sel().FirstOrDefault();
                if (f != null) { Process.Start("explorer.exe", "/select,\"" + f + "\""); }
            });
            if (!IsFolderBox) { lm.Items.Add(move); }
            else { lm.Items.Add("デスクトップへ出す", null, delegate { if (ToDesk != null) { ToDesk(Sel()); } }); }
            lm.Items.Add("ごみ箱へ", null, delegate { Recycle(Sel()); });
            // Cancels the menu when nothing is selected. Otherwise it rebuilds the target submenu
            // each time from Kinds, leaving out this box's own kind; each item's handler captures
            // its own k.
            lm.Opening += delegate(object o, CancelEventArgs e)
            {
                e.Cancel = list.SelectedItems.Count == 0;
                move.DropDownItems.Clear();
                if (Kinds != null)
                {
                    foreach (string k in Kinds().Where(x => x != B.Kind))
                    {
                        move.DropDownItems.Add(k, null, delegate { foreach (string p in Sel()) { PinTo(p, k); } });
                    }
                }
            };
            list.ContextMenuStrip = lm;
            list.ItemActivate += delegate { Sel().ForEach(Open); };
            list.KeyDown += delegate(object o, KeyEventArgs e) { if (e.KeyCode == Keys.Delete) { Recycle(Sel()); } };
            // Dragging out offers copy, move or link, and the drop target picks one.
            list.ItemDrag += delegate { List<string> s = Sel(); if (s.Count > 0) { list.DoDragDrop(new DataObject(DataFormats.FileDrop, s.ToArray()), DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link); } };
            // Only file drops are accepted; they are shown as a move.
            list.DragEnter += delegate(object o, DragEventArgs e) { e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Move : DragDropEffects.None; };
            // The dropped paths go to Dropped; the box itself moves nothing.
            list.DragDrop += delegate(object o, DragEventArgs e) { string[] f = (string[])e.Data.GetData(DataFormats.FileDrop); if (f != null && Dropped != null) { Dropped(f); } };

            // サイズ変更（右下）
            MouseDown += delegate(object o, MouseEventArgs e) { if (Corner(e.Location)) { sizing = true; grab = e.Location; } };
            MouseMove += delegate(object o, MouseEventArgs e)
            {
                Cursor = Corner(e.Location) || sizing ? Cursors.SizeNWSE : Cursors.Default;
                // e.X and e.Y are relative to the form, so they give the new size directly. It is
                // snapped to 10 px, with a minimum of 140 by 60.
                if (sizing) { Width = Math.Max(140, Snap(e.X)); Height = Math.Max(60, Snap(e.Y)); }
            };
            // fullH follows the new height so that unrolling later restores the resized size.
            MouseUp += delegate { if (sizing) { sizing = false; fullH = Height; Save(); } };

            later = new Timer { Interval = 400 };
            later.Tick += delegate { later.Stop(); Fill(); };

            // SynchronizingObject = this raises the watcher's events on the UI thread, and Poke
            // merges a burst of them into one Fill. If any step fails, watch stays null and the
            // box does not refresh on its own.
            if (IsFolderBox)
            {
                try
                {
                    Directory.CreateDirectory(B.Folder);
                    watch = new FileSystemWatcher(B.Folder)
                    {
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName,
                        SynchronizingObject = this
                    };
                    FileSystemEventHandler h = delegate { Poke(); };
                    watch.Created += h; watch.Deleted += h;
                    watch.Renamed += delegate { Poke(); };
                    watch.EnableRaisingEvents = true;
                }
                catch (Exception) { }
            }

            Fill();
            // Roll strips the marker before adding it back, so the one Fill wrote is not doubled.
            if (B.Rolled) { Roll(true); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Draws the accent border and the grip triangle over the same bottom-right area that
            // Corner tests.
            using (Pen p = new Pen(Accent)) { e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1); }
            e.Graphics.FillPolygon(Brushes.DimGray, new[]
            {
                new Point(Width - 2, Height - 12), new Point(Width - 2, Height - 2), new Point(Width - 12, Height - 2)
            });
        }

        /// <summary>
        /// True inside a 14 by 14 px square at the bottom-right.
        /// </summary>
        private bool Corner(Point p) { return p.X > Width - 14 && p.Y > Height - 14; }
        /// <summary>
        /// Math.Round rounds halves to even here: 137 becomes 140, 145 becomes 140 and 155 becomes
        /// 160.
        /// </summary>
        private static int Snap(int v) { return (int)(Math.Round(v / 10.0) * 10); }

        /// <summary>
        /// Control.LogicalToDeviceUnits came with .NET 4.7 and Mono lacks it; this one scales by
        /// the screen's DPI, so the box works on both.
        /// </summary>
        private new int LogicalToDeviceUnits(int v) { using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) { return (int)(v * g.DpiX / 96); } }

        /// <summary>
        /// Debounce: each call restarts the 400 ms wait, so Fill runs once after the last call in a
        /// burst.
        /// </summary>
        public void Poke()
        {
            later.Stop();
            later.Start();
        }

        private List<string> Sel()
        {
            // Tag holds the full path set by Fill.
            return list.SelectedItems.Cast<ListViewItem>().Select(x => (string)x.Tag).ToList();
        }

        public void Fill()
        {
            List<string> paths;
            // If the source throws, the box shows as empty.
            try { paths = items(); } catch (Exception) { paths = new List<string>(); }

            // Header reads name, full-width space, item count, and a marker while rolled.
            head.Text = B.Name + "　" + paths.Count + (B.Rolled ? "　▸" : "");
            list.BeginUpdate();
            list.Items.Clear();
            // Images and items are cleared and re-added together, so each item's image index is
            // Images.Count - 1 just after its icon is added.
            icons.Images.Clear();
            foreach (string p in paths)
            {
                string n = Path.GetFileName(p);
                // Shortcut files are shown without their extension. The label is cut with
                // Logic.Short at 24, and the tooltip keeps the whole name.
                if (p.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) || p.EndsWith(".url", StringComparison.OrdinalIgnoreCase))
                {
                    n = Path.GetFileNameWithoutExtension(p);
                }
                icons.Images.Add(IconOf(p, icons.ImageSize.Width));
                list.Items.Add(new ListViewItem(Logic.Short(n, 24), icons.Images.Count - 1) { Tag = p, ToolTipText = n });
            }
            list.EndUpdate();
        }

        private static Bitmap IconOf(string p, int size)
        {
            Bitmap bmp;
            if (Cache.TryGetValue(p, out bmp)) { return bmp; }
            // A blank bitmap is the fallback. It is cached too, so a path whose icon fails is not
            // tried again.
            bmp = new Bitmap(size, size);
            try
            {
                IShellItemImageFactory f;
                SHCreateItemFromParsingName(p, IntPtr.Zero, typeof(IShellItemImageFactory).GUID, out f);
                IntPtr h;
                // 0x04 is SIIGBF_ICONONLY, and 0 is S_OK. The HBITMAP is deleted once Alpha has
                // copied it.
                if (f.GetImage(new SIZE { cx = size, cy = size }, 0x04, out h) == 0)
                {
                    bmp = Alpha(h, size);
                    DeleteObject(h);
                }
                Marshal.ReleaseComObject(f);
            }
            catch (Exception) { }
            Cache[p] = bmp;
            return bmp;
        }

        private static Bitmap Alpha(IntPtr hb, int size)
        {
            // Image.FromHbitmap drops the alpha channel. Wrapping the locked bits as
            // Format32bppArgb reads the fourth byte as alpha. The scaled copy is made before
            // UnlockBits, because tmp shares raw's memory.
            using (Bitmap raw = Image.FromHbitmap(hb))
            {
                Rectangle r = new Rectangle(0, 0, raw.Width, raw.Height);
                System.Drawing.Imaging.BitmapData d = raw.LockBits(r, System.Drawing.Imaging.ImageLockMode.ReadOnly, raw.PixelFormat);
                Bitmap tmp = new Bitmap(raw.Width, raw.Height, d.Stride, System.Drawing.Imaging.PixelFormat.Format32bppArgb, d.Scan0);
                Bitmap copy = new Bitmap(tmp, size, size);
                raw.UnlockBits(d);
                tmp.Dispose();
                return copy;
            }
        }

        /// <summary>
        /// With a 26 px header, rolling sets the height to 27. fullH is kept only while the height
        /// is above 28, so rolling an already-rolled box keeps the expanded height. Unrolling
        /// restores at least 80 px.
        /// </summary>
        public void Roll(bool on)
        {
            B.Rolled = on;
            if (on) { if (Height > head.Height + 2) { fullH = Height; } Height = head.Height + 1; }
            else { Height = Math.Max(fullH, 80); }
            head.Text = head.Text.Replace("　▸", "") + (on ? "　▸" : "");
            Save();
        }

        private void Save()
        {
            // While rolled, the expanded height is stored rather than the strip height.
            B.X = Left; B.Y = Top; B.W = Width; B.H = B.Rolled ? fullH : Height;
            if (Changed != null) { Changed(); }
        }

        /// <summary>
        /// Launch failures are ignored.
        /// </summary>
        private static void Open(string p) { try { Process.Start(new ProcessStartInfo(p) { UseShellExecute = true }); } catch (Exception) { } }

        private void Recycle(List<string> ps)
        {
            if (ps.Count == 0) { return; }
            // func 3 is FO_DELETE, and flag 0x40 (FOF_ALLOWUNDO) sends the files to the Recycle
            // Bin. The path list is null-separated and ends with a double null. The result is not
            // checked, and Poke refreshes the list either way.
            SHFILEOPSTRUCT op = new SHFILEOPSTRUCT
            {
                hwnd = Handle, func = 3, from = String.Join("\0", ps) + "\0\0",
                flags = 0x40
            };
            SHFileOperation(ref op);
            Poke();
        }

        /// <summary>
        /// Returns the untrimmed text on OK, or null if the dialog is closed any other way.
        /// </summary>
        public static string Ask(string title, string value)
        {
            using (Form f = new Form())
            {
                f.Text = title;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterScreen;
                f.ClientSize = new Size(300, 80);
                f.MinimizeBox = false; f.MaximizeBox = false;
                f.Font = new Font("Yu Gothic UI", 9.5f);
                f.TopMost = true;
                TextBox t = new TextBox { Text = value, Left = 10, Top = 10, Width = 280 };
                Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 210, Top = 42, Width = 80 };
                f.Controls.AddRange(new Control[] { t, ok });
                f.AcceptButton = ok;
                return f.ShowDialog() == DialogResult.OK ? t.Text : null;
            }
        }

        /// <summary>
        /// The watcher and the refresh timer are disposed by hand here, so a pending refresh does
        /// not tick on a closed box.
        /// </summary>
        protected override void Dispose(bool d) { if (d) { later.Dispose(); if (watch != null) { watch.Dispose(); } } base.Dispose(d); }
    }
}
