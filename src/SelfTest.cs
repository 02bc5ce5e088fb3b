/*
 * Builds a fresh test tree under args[1] with a desktop, a shared desktop, an outside folder and a
 * downloads folder. It then drives App, BoxForm and Logic through scanning, grouping, freshness,
 * drops, pins, switching boxes off, folder boxes and save/load round trips. Each check prints OK
 * or NG. Later checks rely on the files and state left by earlier ones, so their order matters.
 * Returns 1 if any check failed, else 0. The tree is deleted only when the run reaches its end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ZenraNex {
    internal static class SelfTest {
        /// <summary>
        /// Backdates both creation and write time, so the 24-hour rule sees the file as old unless
        /// daysAgo is 0.
        /// </summary>
        static void W(string p, int daysAgo) {
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllText(p, "x");
            var t = DateTime.Now.AddDays(-daysAgo);
            File.SetCreationTime(p, t); File.SetLastWriteTime(p, t);
        }
        public static int Run(string[] args) {
            var sw = Stopwatch.StartNew();
            int ng = 0;
            // Prints each result and counts the failures in ng.
            Action<bool, string> ok = (c, w) => { Console.WriteLine((c ? "OK " : "NG ") + w); if (!c) ng++; };
            var root = Path.Combine(args[1], "zenranex_test");
            // Clears what an earlier run left behind.
            if (Directory.Exists(root)) Directory.Delete(root, true);
            var desk = Path.Combine(root, "デスクトップ");
            var pub = Path.Combine(root, "みんなのデスクトップ");
            var away = Path.Combine(root, "よそ");
            var downloads = Path.Combine(root, "ダウンロード");
            var saveFile = Path.Combine(root, "設定", "boxes.txt");

            W(Path.Combine(desk, "旅行.jpg"), 3);           // 画像
            W(Path.Combine(desk, "見積.xlsx"), 3);          // 書類
            W(Path.Combine(desk, "setup_tool.exe"), 3);     // インストーラにする実行ファイル
            W(Path.Combine(pub, "Chrome.lnk"), 30);         // アプリ（みんなのデスクトップ・古い）
            W(Path.Combine(desk, "メモ.abc"), 3);           // 箱にしない拡張子 → その他
            Directory.CreateDirectory(Path.Combine(desk, "仕事")); // フォルダ
            Directory.SetCreationTime(Path.Combine(desk, "仕事"), DateTime.Now.AddDays(-9));
            Directory.SetLastWriteTime(Path.Combine(desk, "仕事"), DateTime.Now.AddDays(-9));
            W(Path.Combine(desk, "desktop.ini"), 3);        // 見せない
            W(Path.Combine(desk, ".隠し.txt"), 3);
            File.SetAttributes(Path.Combine(desk, ".隠し.txt"), FileAttributes.Hidden);

            W(Path.Combine(away, "届いた.pdf"), 3);         // よそにある＝持ってくる
            W(Path.Combine(desk, "届いた.pdf"), 3);         // 同じ名前が手元にもある → (2)
            W(Path.Combine(away, "移す.txt"), 3);
            W(Path.Combine(downloads, "a.zip"), 3);         // 別の箱で開く

            App.Quiet = true;
            var files = App.Scan(new[] { desk, pub });
            // The 7 entries are six on the desktop (including the 仕事 folder and 届いた.pdf) plus
            // Chrome.lnk on the shared desktop. desktop.ini and the hidden file are skipped.
            ok(files.Count == 7, "デスクトップ2か所を読む（desktop.ini・隠しは見せない）");

            // With Fresh off, every item goes by kind, so six boxes are expected in ORDER's order.
            var app = new App(new[] { desk, pub }, saveFile, false) { Fresh = false };
            app.Regroup();
            ok(app.Boxes.Select(b => b.Kind).SequenceEqual(new[] { "アプリ", "フォルダ", "書類", "画像・動画・音楽", "圧縮・インストーラ", "その他" }),
               "ある種類だけ箱を作る（並び順）");
            ok(app.Items(app.Boxes[0]).Select(Path.GetFileName).SequenceEqual(new[] { "Chrome.lnk" }), "みんなのデスクトップの物も入る");
            // 300 is the width Layout gives a box.
            ok(app.Boxes[1].Y > app.Boxes[0].Y && app.Boxes[0].W == 300, "箱は左上から下へ");

            // Only this file is under 24 hours old. Its Fresh box is expected last, since boxes
            // that already exist are kept and only the missing kind is added.
            W(Path.Combine(desk, "今日.png"), 0); // 今日きた物
            app.Fresh = true;
            app.Regroup();
            ok(app.Boxes.Last().Kind == "新しく来たもの" && app.Items(app.Boxes.Last()).Select(Path.GetFileName).SequenceEqual(new[] { "今日.png" }),
               "24時間以内に来た物は「新しく来たもの」の箱が足される");

            // 旅行.jpg is already on the desktop, so dropping it only pins it.
            app.Drop("書類", new[] { Path.Combine(desk, "旅行.jpg") });
            ok(app.Groups["書類"].Select(Path.GetFileName).Contains("旅行.jpg") && File.Exists(Path.Combine(desk, "旅行.jpg")),
               "箱へ落とすとその箱に決まる（ファイルは動かない）");
            // Both files come from outside and are moved onto the desktop. 届いた.pdf already exists
            // there, so it arrives as "届いた (2).pdf".
            app.Drop("アプリ", new[] { Path.Combine(away, "届いた.pdf"), Path.Combine(away, "移す.txt") });
            ok(File.Exists(Path.Combine(desk, "届いた (2).pdf")) && File.Exists(Path.Combine(desk, "移す.txt")) && !File.Exists(Path.Combine(away, "移す.txt")),
               "よそから落とすとデスクトップへ動く（同じ名前は (2)）");
            ok(app.Groups["アプリ"].Select(Path.GetFileName).Contains("届いた (2).pdf") && app.Groups["アプリ"].Select(Path.GetFileName).Contains("移す.txt"),
               "動かした物もその箱に決まる");
            app.PinTo(Path.Combine(desk, "移す.txt"), "その他");
            ok(app.Groups["その他"].Select(Path.GetFileName).Contains("移す.txt") && !app.Groups["アプリ"].Select(Path.GetFileName).Contains("移す.txt"), "「別の箱へ」");
            // 置いた箱を外すと、箱だけが消え、中は「その他」の箱へ来る（もう一度読んでも戻らない）
            app.Off.Add("圧縮・インストーラ");
            app.Boxes.RemoveAll(b => b.Kind == "圧縮・インストーラ");
            app.Regroup();
            ok(app.Groups["その他"].Select(Path.GetFileName).Contains("setup_tool.exe") && !app.Boxes.Any(b => b.Kind == "圧縮・インストーラ"), "外した箱の物は「その他」へ（箱は作り直さない）");

            // フォルダ箱: その場所の中身を映す。中へ入れた物はそのフォルダへ動く
            var fb = new Box { Name = "ダウンロード", Folder = downloads, X = 5, Y = 6 };
            app.Boxes.Add(fb); app.Save();
            // After the move, downloads holds a.zip and 見積.xlsx, hence 2 items.
            ok(App.MoveTo(new List<string> { Path.Combine(desk, "見積.xlsx") }, downloads).Count == 1 && File.Exists(Path.Combine(downloads, "見積.xlsx")) && app.Items(fb).Count == 2,
               "フォルダ箱へ動かす・中身を映す");
            // 設定を読み戻しても同じになる
            var app2 = new App(new[] { desk, pub }, saveFile, false);
            ok(app2.Boxes.Count == app.Boxes.Count && app2.Pins["旅行.jpg"] == "書類" && app2.Off.Contains("圧縮・インストーラ") && app2.Boxes.Last().Folder == downloads && app2.Fresh,
               "設定を読み戻す（箱・決めた箱・外した箱・フォルダ箱）");

            // 箱の画面・畳む・広げる
            var sw2 = Stopwatch.StartNew();
            // Expects 2 list items, each with an icon. Rolling must shrink the form below 40
            // pixels, and unrolling must bring it back to at least 80.
            using (var f = new BoxForm(fb, () => app.Items(fb))) {
                ok(f.list.Items.Count == 2 && f.list.LargeImageList.Images.Count == 2, "フォルダ箱の画面（アイコンつき）");
                f.Roll(true);
                ok(fb.Rolled && f.Height < 40, "畳む");
                f.Roll(false);
                ok(!fb.Rolled && f.Height >= 80, "広げる");
            }
            var sb = app.Boxes.First(b => b.Kind == "アプリ");
            using (var f = new BoxForm(sb, () => app.Items(sb))) {
                ok(f.list.Items.Count == app.Items(sb).Count && f.list.Items.Cast<ListViewItem>().Any(i => i.Text == "Chrome"), "仕分け箱の画面（ショートカットは拡張子なし）");
            }
            Console.WriteLine("箱の画面2つ " + sw2.ElapsedMilliseconds + "ms");

            // Moving a.zip out leaves only 見積.xlsx in the folder box.
            app.ToDesk(new List<string> { Path.Combine(downloads, "a.zip") });
            ok(File.Exists(Path.Combine(desk, "a.zip")) && app.Items(fb).Count == 1, "フォルダ箱から「デスクトップへ出す」");
            // ない物は飛ばし、ダイアログも出さず（Quiet）、残りは動く
            var moved = App.MoveTo(new List<string> { Path.Combine(away, "ない.txt"), Path.Combine(desk, "a.zip") }, downloads);
            ok(moved.Count == 1 && File.Exists(Path.Combine(downloads, "a.zip")), "動かせない物は飛ばして残りを動かす");
            // 仕分け箱を外すと中は「その他」へ。フォルダ箱を外してもフォルダとファイルは残る
            var ab = app.Boxes.First(b => b.Kind == "アプリ");
            app.Remove(ab);
            app.Remove(fb);
            ok(app.Off.Contains("アプリ") && !app.Boxes.Contains(ab) && app.Groups["その他"].Select(Path.GetFileName).Contains("Chrome.lnk")
               && !app.Boxes.Contains(fb) && app.Items(fb).Count == 2 && new App(new[] { desk, pub }, saveFile, false).Boxes.Count == app.Boxes.Count,
               "箱を外す（仕分け箱の物は「その他」へ・フォルダ箱はファイルを残す）");

            // 起動が頼る決まり：読めない行は飛ばし大きさは 140×60 から・下まで来たら次の列・箱を画面に収める
            var lp = new Dictionary<string, string>();
            bool lf;
            // "xyz" is unknown. Box a grows from 10×10 to 140×60, box b is dropped because its x
            // is not a number, and "pin\tonly" has too few fields. lf becomes false.
            var lb = Logic.Load("fresh\t0\nxyz\t1\nbox\ta\ta\t\t1\t2\t10\t10\t0\nbox\tb\tb\t\tx\t2\t300\t200\t0\npin\tonly", lp, out lf);
            var lay = Logic.Layout(new[] { "1", "2", "3" }, 0, 0, 1000, 500);
            // Expected x is 1920-300 = 1620 and y is 1040-40 = 1000.
            var cl = Logic.Clamp(5000, 5000, 300, 200, 0, 0, 1920, 1040);
            ok(lb.Count == 1 && lb[0].W == 140 && lb[0].H == 60 && !lf && lp.Count == 0 && lay[2].X == 340 && lay[2].Y == 20 && cl[0] == 1620 && cl[1] == 1000,
               "読み込み・並べ方・画面に収める決まり");

            Directory.Delete(root, true);
            Console.WriteLine((ng == 0 ? "ALL OK" : "NG " + ng) + " " + sw.ElapsedMilliseconds + "ms");
            return ng > 0 ? 1 : 0;
        }
    }
}
