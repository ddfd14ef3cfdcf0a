/*
 * Unpacks a model checkpoint archive, either tar.gz or zip, into a fresh directory under the
 * system temp path and returns that directory; callers read the files there and then remove it
 * with DeleteTmpDir.
 */
using ICSharpCode.SharpZipLib.Tar;
using System;
using System.IO;
using System.IO.Compression;

namespace OngenBunriWin
{
    class CheckpointLoader
    {

        private const string TmpDirPrefix = "OngenBunri_";

        /// <summary>
        /// チェックポイントファイルのtar.gzを解凍する。
        /// </summary>
        /// <param name="tarGzFile"></param>
        /// <returns>解凍したディレクトリの絶対パス。</returns>
        public static string ExtractTgzCheckpoint(string tarGzFile)
        {
            // A new GUID per call gives each extraction its own directory, so repeated loads do
            // not share or overwrite files.
            var tmpDir = Path.Combine(Path.GetTempPath(), TmpDirPrefix + Guid.NewGuid().ToString());
            using (var fileStream = File.OpenRead(tarGzFile))
            {
                using (var stream = new GZipStream(fileStream, CompressionMode.Decompress))
                {
                    using (var archive = TarArchive.CreateInputTarArchive(stream, System.Text.Encoding.UTF8))
                    {
                        archive.ExtractContents(tmpDir);
                    }
                }
            }

            return tmpDir;
        }

        public static void DeleteTmpDir(string dir)
        {
            // Removes the directory and everything in it; any failure, such as a missing
            // directory, is swallowed so cleanup code can call this unconditionally.
            try
            {
                Directory.Delete(dir, true);
            }
            catch (Exception) { }
        }

        public static string ExtractZipCheckpoint(string zipFile)
        {
            var tmpDir = Path.Combine(Path.GetTempPath(), TmpDirPrefix + Guid.NewGuid().ToString());
            ZipFile.ExtractToDirectory(zipFile, tmpDir, System.Text.Encoding.UTF8);
            return tmpDir;
        }
    }
}
