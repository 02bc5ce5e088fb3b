/*
 * Sorts desktop entries into named kinds by extension, groups them into boxes and saves the box
 * state as tab-separated text. Assign puts each entry in a group, using a pinned box first, then
 * the 24-hour "fresh" rule, then Kind. Route moves the groups of switched-off kinds into Other and
 * returns the kinds that still need a box. Layout then places those boxes in columns. Save and
 * Load round-trip the boxes, pins, switched-off kinds and fresh flag. Clamp keeps a box on screen,
 * and Cols and Cell lay out the items inside a box.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ZenraNex {
    public class Box {
        public string Name;   // 箱の名前（画面に出す文）
        public string Kind = ""; // もとになった種類（同じ種類はひとつだけ）
        public string Folder = ""; // 空なら仕分け箱。フォルダの場所なら、そのフォルダの中身を映す箱
        public int X, Y;      // 箱の左上（スクリーン座標）
        public int W = 300, H = 200;   // 箱の大きさ
        public bool Rolled;   // 今くるくる畳んであるか
    }

    public class Entry {
        public string Path;
        public bool IsDir;
        public DateTime Time;   // 作られた日時・変わった日時の新しい方
    }

    public static class Logic {
        public const string Other = "その他";
        public const string Folders = "フォルダ";
        public const string Fresh = "新しく来たもの";

        // 種類と、その種類に入る拡張子（レジストリもネットも使わない）
        public static readonly string[][] KINDS = {
            new[] {"アプリ", ".lnk .url .appref-ms"},
            new[] {"書類", ".pdf .doc .docx .xls .xlsx .xlsm .ppt .pptx .txt .csv .md .rtf .odt .ods .odp .pages .numbers .key .jtd .hwp"},
            new[] {"画像・動画・音楽",
                ".jpg .jpeg .png .gif .webp .heic .heif .bmp .svg .tif .tiff .avif .ico " +
                ".psd .mp4 .mov .avi .mkv .wmv .webm .m4v .mts .flv .mp3 .wav .m4a .aac .flac .ogg .wma .opus .mid"},
            new[] {"圧縮・インストーラ", ".zip .7z .rar .lzh .tar .gz .cab .iso .msi .msix .appx .appinstaller"}
        };
        /// <summary>
        /// Route creates boxes in this order, with Fresh first. Kinds not listed here come after
        /// them, in dictionary order.
        /// </summary>
        public static readonly string[] ORDER = {Fresh, "アプリ", Folders, "書類", "画像・動画・音楽", "圧縮・インストーラ", Other};

        /// <summary>
        /// Directories are always Folders. The extension is padded with spaces and matched as a
        /// whole token, so ".doc" never matches ".docx". For example, "見積.XLSX" becomes ".xlsx" and
        /// is sorted as 書類. A name with no extension goes to Other.
        /// </summary>
        public static string Kind(string name, bool isDir) {
            if (isDir) return Folders;
            var ext = Path.GetExtension(name).ToLowerInvariant();
            if (ext.Length == 0) return Other;
            foreach (var k in KINDS) {
                if ((" " + k[1] + " ").Contains(" " + ext + " ")) return k[0];
            }
            // インストーラにする実行ファイル（setup・install）は箱へ、普通のソフトはアプリへ
            if (ext == ".exe")
                return (name.IndexOf("setup", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("install", StringComparison.OrdinalIgnoreCase) >= 0) ? "圧縮・インストーラ" : "アプリ";
            return Other;
        }

        // 数えない物（隠し・desktop.ini・thumbs.db・Office の一時ファイル）
        public static bool Skip(string name, bool hidden) {
            var n = name.ToLowerInvariant();
            return hidden || n == "desktop.ini" || n == "thumbs.db" || n.StartsWith("~$");
        }

        // 決めた箱があればそこへ、なければ新しさか種類で仕分ける
        public static Dictionary<string, List<string>> Assign(IEnumerable<Entry> entries, IDictionary<string, string> pins, DateTime now, bool fresh) {
            var groups = new Dictionary<string, List<string>>();
            // OrderBy on !IsDir sorts false before true, which puts directories first.
            foreach (var e in entries.OrderBy(x => !x.IsDir).ThenBy(x => Path.GetFileName(x.Path), StringComparer.CurrentCulture)) {
                var name = Path.GetFileName(e.Path);
                string key;
                if (!pins.TryGetValue(name, out key))
                    key = (fresh && (now - e.Time).TotalHours < 24) ? Fresh : Kind(name, e.IsDir);
                List<string> list;
                if (!groups.TryGetValue(key, out list)) groups[key] = list = new List<string>();
                if (!list.Contains(e.Path, StringComparer.OrdinalIgnoreCase)) list.Add(e.Path); // みんなの・自分の両方にある物はひとつ
            }
            return groups;
        }

        // 外した種類の物は「その他」へ寄せ、まだ箱のない種類を並び順で返す
        public static List<string> Route(Dictionary<string, List<string>> g, ICollection<string> have, ICollection<string> off) {
            // The keys are copied because g is changed inside the loop.
            foreach (var k in g.Keys.ToList())
                if (k != Other && off.Contains(k)) {
                    List<string> l;
                    if (!g.TryGetValue(Other, out l)) g[Other] = l = new List<string>();
                    l.AddRange(g[k]);
                    g.Remove(k);
                }
            return ORDER.Where(k => g.ContainsKey(k) && !have.Contains(k))
                .Concat(g.Keys.Where(k => !ORDER.Contains(k) && !have.Contains(k)))
                .ToList();
        }

        // 箱を左上から下へ並べる。画面の下まで来たら右の列へ移る。
        public static List<Box> Layout(IEnumerable<string> kinds, int left, int top, int right, int bottom) {
            const int BW = 300, BH = 200, M = 20; // 箱の幅・高さ・箱のへだて
            int x = left + M, y = top + M;
            var boxes = new List<Box>();
            foreach (var n in kinds) {
                if (y + BH > bottom - M && y > top + M) { y = top + M; x += BW + M; }
                // A column that would pass the right edge is pulled back to right - 320, so every
                // later column shares that x.
                if (x + BW > right) x = right - BW - M;
                boxes.Add(new Box { Name = n, Kind = n, X = x, Y = y, W = BW, H = BH });
                y += BH + M;
            }
            return boxes;
        }

        // 同じ名前があったら (2) (3)… を足す
        public static string Unique(string path, Func<string, bool> exists) {
            if (!exists(path)) return path;
            var dir = Path.GetDirectoryName(path);
            var stem = Path.GetFileNameWithoutExtension(path);
            var ext = Path.GetExtension(path);
            for (int i = 2; ; i++) {
                var p = Path.Combine(dir, stem + " (" + i + ")" + ext);
                if (!exists(p)) return p;
            }
        }

        // 箱の中の並び。横に並べられる個数はその時の幅で決める
        public static int Cols(int width, int cell) { return Math.Max(1, width / cell); }
        public static int[] Cell(int index, int width, int cell, int cellH) {
            var cols = Cols(width, cell);
            return new[] { (index % cols) * cell, (index / cols) * cellH };
        }

        /// <summary>
        /// A longer name keeps max-1 characters plus the ellipsis, so the result is exactly max
        /// long. This needs max of at least 1.
        /// </summary>
        public static string Short(string name, int max) {
            return name.Length <= max ? name : name.Substring(0, max - 1) + "…";
        }

        // ---------- しるしファイル ----------
        // 箱の場所・決めた分け・外した種類を、タブ区切りの文に書く。

        public static string Save(List<Box> boxes, IDictionary<string, string> pins, bool fresh, ICollection<string> off = null) {
            var sb = new StringBuilder();
            sb.Append("fresh\t").Append(fresh ? 1 : 0).Append('\n');
            if (off != null) foreach (var n in off) sb.Append("off\t").Append(n).Append('\n');
            foreach (var b in boxes)
                sb.Append("box\t").Append(b.Name).Append('\t').Append(b.Kind).Append('\t').Append(b.Folder).Append('\t').Append(b.X).Append('\t').Append(b.Y).Append('\t')
                    .Append(b.W).Append('\t').Append(b.H).Append('\t').Append(b.Rolled ? 1 : 0).Append('\n');
            foreach (var p in pins) sb.Append("pin\t").Append(p.Key).Append('\t').Append(p.Value).Append('\n');
            return sb.ToString();
        }

        /// <summary>
        /// Lines that are unknown or the wrong shape are skipped. fresh stays true if there is no
        /// fresh line. A later pin line for the same name overwrites an earlier one. pins and off
        /// are added to, never cleared. A box needs a kind or a folder and all four numbers must
        /// parse. Its size is raised to at least 140×60.
        /// </summary>
        public static List<Box> Load(string text, IDictionary<string, string> pins, out bool fresh, ICollection<string> off = null) {
            var boxes = new List<Box>();
            fresh = true;
            foreach (var line in (text ?? "").Split('\n')) {
                // Trimming the '\r' lets files with CRLF line ends load.
                var c = line.TrimEnd('\r').Split('\t');
                if (c[0] == "fresh" && c.Length == 2) fresh = c[1] == "1";
                else if (c[0] == "off" && c.Length == 2 && c[1].Length > 0) { if (off != null && !off.Contains(c[1])) off.Add(c[1]); } // 外した箱の種類を覚える
                else if (c[0] == "pin" && c.Length == 3 && c[1].Length > 0 && c[2].Length > 0) pins[c[1]] = c[2];
                else if (c[0] == "box" && c.Length == 9 && (c[2].Length > 0 || c[3].Length > 0)) { // 種類もフォルダもない箱は読まない
                    int x, y, w, h;
                    if (int.TryParse(c[4], out x) && int.TryParse(c[5], out y) && int.TryParse(c[6], out w) && int.TryParse(c[7], out h))
                        boxes.Add(new Box { Name = c[1], Kind = c[2], Folder = c[3], X = x, Y = y, W = Math.Max(140, w), H = Math.Max(60, h), Rolled = c[8] == "1" });
                }
            }
            return boxes;
        }

        // 箱をモニターの外へ出さない
        public static int[] Clamp(int x, int y, int w, int h, int left, int top, int right, int bottom) {
            x = Math.Max(left, Math.Min(x, right - Math.Min(w, right - left)));
            y = Math.Max(top, Math.Min(y, bottom - 40));
            return new[] { x, y };
        }
    }
}
