/*
 * xUnit tests that drive the whole separation, either through Program.Main or through a Separator
 * directly. They work on one-second WAVs written into a fresh temporary folder, which Dispose
 * deletes. The tests check the gain expected for each stem, the mirrored layout for a folder
 * input, the messages reported for refused files, what Terminate does, and what the 16k option
 * does to a 13 kHz tone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NAudio.Wave;
using OngenBunriWin;
using Xunit;

namespace OngenBunriWin.Tests
{
    // Runs the separation with the stand-in checkpoints stubs/<N>stems.tar.gz, whose stems' weights are 1, 2, ... N.
    public class SeparationTests : IDisposable
    {
        /// <summary>
        /// Stem order for each stem count. Index i gives the file suffix and the weight i + 1.
        /// </summary>
        private static readonly Dictionary<int, string[]> StemNames = new Dictionary<int, string[]>
        {
            { 2, new[] { "vocals", "accompaniment" } },
            { 4, new[] { "vocals", "drums", "bass", "other" } },
            { 5, new[] { "vocals", "piano", "drums", "bass", "other" } },
        };

        /// <summary>
        /// A new GUID gives each test instance its own folder, so runs cannot collide.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "OngenBunriTest_" + Guid.NewGuid());
        private readonly List<string> reports = new List<string>();

        public SeparationTests()
        {
            Directory.CreateDirectory(dir);
            // Matches Program.Main, so a Separator built directly here loads its model from the
            // program folder.
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        }

        public void Dispose() => Directory.Delete(dir, true);

        private static string Checkpoint(int stems) => Path.Combine(AppContext.BaseDirectory, $"{stems}stems.tar.gz");

        /// <summary>
        /// Writes rate frames, which is one second. Channel c carries a sine of 0.4 amplitude at
        /// freq + 500c Hz, so the default stereo file holds 440 Hz on the left and 940 Hz on the
        /// right.
        /// </summary>
        private string WriteWav(string name, int channels = 2, int rate = 44100, double freq = 440)
        {
            var path = Path.Combine(dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var writer = new WaveFileWriter(path, new WaveFormat(rate, 16, channels)))
            {
                for (var i = 0; i < rate; i++)
                    for (var c = 0; c < channels; c++)
                        writer.WriteSample((float)(0.4 * Math.Sin(2 * Math.PI * (freq + 500 * c) * i / rate)));
            }
            return path;
        }

        // The samples of a WAV, interleaved, over the one second that WriteWav writes, without its first and last 4096 frames.
        private static float[] ReadWav(string path)
        {
            var samples = new List<float>();
            using (var reader = new WaveFileReader(path))
            {
                float[] frame;
                while ((frame = reader.ReadNextSampleFrame()) != null) samples.AddRange(frame);
            }
            // The fixed factors assume a stereo 44.1 kHz file: 8192 samples are skipped and 71816
            // are kept.
            return samples.Skip(2 * 4096).Take(2 * (44100 - 2 * 4096)).ToArray();
        }

        private static double Rms(float[] samples) => Math.Sqrt(samples.Average(s => (double)s * s));

        private Separator PreparedSeparator()
        {
            // Always two stems, since the tests that use it only need a working separator.
            var separator = new Separator(2, Checkpoint(2));
            separator.Reporter = reports.Add;
            separator.SeparationReporter = reports.Add;
            separator.SeparationDetailReporter = reports.Add;
            Assert.True(separator.Prepare());
            return separator;
        }

        [Theory]
        [InlineData(2)]
        [InlineData(4)]
        [InlineData(5)]
        public void SeparatesASongIntoOneWavAStemScaledByTheCheckpointsWeights(int stems)
        {
            var song = WriteWav("song.wav");
            var outDir = Path.Combine(dir, "out");

            // Arguments in Program.Main's order: stem count, checkpoint, song and output folder.
            Assert.Equal(0, Program.Main(new[] { stems.ToString(), Checkpoint(stems), song, outDir }));

            var input = ReadWav(song);
            // The test expects each stem to carry w²/Σw² of the input. With 4 stems Σ = 1+4+9+16 =
            // 30, so drums (w = 2) should come out at 4/30 ≈ 0.133 times the input.
            var sumOfSquares = Enumerable.Range(1, stems).Sum(w => w * w);
            for (var stem = 0; stem < stems; stem++)
            {
                var name = StemNames[stems][stem];
                var output = ReadWav(Path.Combine(outDir, "song", $"song_{name}.wav"));
                var gain = (stem + 1) * (stem + 1) / (double)sumOfSquares;
                for (var i = 0; i < input.Length; i++)
                {
                    Assert.True(Math.Abs(output[i] - gain * input[i]) < 2e-3, $"{name} sample {i}: {output[i]} != {gain} * {input[i]}");
                }
            }
        }

        [Fact]
        public void SeparatesTheWavsOfAFolderIntoMirroredFolders()
        {
            WriteWav(Path.Combine("in", "a.wav"));
            WriteWav(Path.Combine("in", "sub", "b.wav"));
            // notes.txt is not a WAV, and the expected listing below shows it produces no output.
            File.WriteAllText(Path.Combine(dir, "in", "notes.txt"), "");
            var outDir = Path.Combine(dir, "out");

            Assert.Equal(0, Program.Main(new[] { "2", Checkpoint(2), Path.Combine(dir, "in"), outDir }));

            // Each song gets a folder named after its file, under the same relative subfolder, and
            // holds one WAV for each stem.
            var written = Directory.GetFiles(outDir, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(outDir, f)).OrderBy(f => f);
            Assert.Equal(new[]
            {
                Path.Combine("a", "a_accompaniment.wav"), Path.Combine("a", "a_vocals.wav"),
                Path.Combine("sub", "b", "b_accompaniment.wav"), Path.Combine("sub", "b", "b_vocals.wav"),
            }, written);
        }

        [Fact]
        public void RefusesWhatItCannotRead()
        {
            var separator = PreparedSeparator();
            var outDir = Path.Combine(dir, "out");

            // The false second argument selects single-file mode, which Program.Main uses when the
            // target is not a directory.
            Assert.False(separator.Separate(WriteWav("mono.wav", channels: 1), false, outDir, false));
            Assert.Contains("mono.wav: 2チャネルのファイルのみ対応しています。", reports);

            Assert.False(separator.Separate(WriteWav("low.wav", rate: 22050), false, outDir, false));
            Assert.Contains("low.wav: サンプリングレートは44100Hzのみ対応しています。", reports);

            var song = WriteWav("song.wav");
            // The output folder would sit under an existing file, so creating it fails.
            Assert.False(separator.Separate(song, false, Path.Combine(song, "out"), false));
            Assert.Contains(reports, r => r.StartsWith("楽曲出力先ディレクトリを作成できません"));
            separator.Release();
        }

        [Fact]
        public void TerminateStopsPrepareAndSeparate()
        {
            var separator = PreparedSeparator();
            // Terminate fires while inference is being reported. The other reporters still collect
            // messages, and the last one must be the interruption notice.
            separator.SeparationDetailReporter = r => { if (r.Contains("推論中")) separator.Terminate(); };

            Assert.False(separator.Separate(WriteWav("song.wav"), false, Path.Combine(dir, "out"), false));
            Assert.Equal("処理を中断しました。", reports.Last());

            // Terminating on Prepare's first report must make Prepare return false.
            separator.Reporter = r => separator.Terminate();
            Assert.False(separator.Prepare());
            separator.Release();
        }

        [Fact]
        public void Extend16kHzKeepsA13kHzTone()
        {
            var tone = WriteWav("tone.wav", freq: 13000);
            var outWav = Path.Combine("tone", "tone_accompaniment.wav");

            Assert.Equal(0, Program.Main(new[] { "2", Checkpoint(2), tone, Path.Combine(dir, "11k") }));
            // The same tone is separated with and without "16k", into two different folders.
            Assert.Equal(0, Program.Main(new[] { "2", Checkpoint(2), tone, Path.Combine(dir, "16k"), "16k" }));

            // Without the option, the 13 kHz tone must be nearly gone from the accompaniment.
            Assert.True(Rms(ReadWav(Path.Combine(dir, "11k", outWav))) < 0.001);
            // With it, the accompaniment gain is 2²/(1²+2²) = 0.8, and the output must keep at
            // least 0.8 of that level, that is 0.64 times the input RMS.
            Assert.True(Rms(ReadWav(Path.Combine(dir, "16k", outWav))) > 0.8 * 0.8 * Rms(ReadWav(tone)));
        }
    }
}
