/*
 * Command-line entry point. It checks for at least four arguments and resolves the paths before
 * switching to the program folder. It sends the separator's three reporters to the console and
 * makes Ctrl+C call Terminate instead of ending the process. It then runs Prepare and Separate and
 * calls Release, returning 0 on success, 1 on failure and 2 on a usage error.
 */
using System;
using System.IO;

namespace OngenBunriWin
{
    static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.Error.WriteLine("使い方: OngenBunriWin <stems 2|4|5> <Spleeterのチェックポイント .tar.gz> <楽曲ファイルまたはフォルダ> <出力先フォルダ> [16k]");
                return 2;
            }

            // 推論用モデル mod_<N>stems_ckpt.zip はプログラムのフォルダから読み込む。
            var modelFile = Path.GetFullPath(args[1]);
            var target = Path.GetFullPath(args[2]);
            var outDir = Path.GetFullPath(args[3]);
            // The three paths are made absolute just above because relative arguments would
            // otherwise be resolved against the program folder after this switch.
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);

            var separator = new Separator(int.Parse(args[0]), modelFile);
            separator.Reporter = Console.WriteLine;
            separator.SeparationReporter = Console.WriteLine;
            separator.SeparationDetailReporter = Console.WriteLine;
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                separator.Terminate();
            };

            // Because of &&, a failed Prepare skips Separate. Folder mode is chosen only when the
            // target is an existing directory, and the fifth argument must be exactly "16k".
            var result = separator.Prepare() && separator.Separate(target, Directory.Exists(target), outDir, args.Length > 4 && args[4] == "16k");
            separator.Release();
            return result ? 0 : 1;
        }
    }
}
