/*
 * Separates stereo 44.1 kHz recordings into stems with a pretrained TensorFlow model. Prepare
 * reads variable values from a tar.gz checkpoint in a throwaway graph, then restores an inference
 * graph from a zip resolved against the current directory and assigns those values into it; graph
 * and sess stay open until Release disposes them. Separate walks a file or directory tree, and
 * each file is decoded, transformed per channel by FftProcessor, fed to the graph in 512-frame
 * magnitude patches, turned into per-stem ratio masks, inverted and written as one WAV per stem. A
 * shared terminate flag, set by Terminate or Release, is polled between steps, and Running tells
 * Release when the worker has stopped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NumSharp;
using Tensorflow;
using Complex = NAudio.Dsp.Complex;
using static Tensorflow.Binding;

namespace OngenBunriWin
{
    public class Separator
    {
        // https://github.com/deezer/spleeter で配布されている学習済みモデルから、
        // チェックポイント形式のものを取得。
        // 2stem:
        //   https://github.com/deezer/spleeter/releases/download/v1.4.0/2stems.tar.gz
        // 4stem:
        //   https://github.com/deezer/spleeter/releases/download/v1.4.0/4stems.tar.gz
        // 5stem:
        //   https://github.com/deezer/spleeter/releases/download/v1.4.0/5stems.tar.gz

        private const int N_FFT = 4096;
        /// <summary>
        /// This is the hop between STFT frames; with N_FFT 4096, adjacent frames overlap by three
        /// quarters.
        /// </summary>
        private const int HOP_LENGTH = 1024;
        /// <summary>
        /// This is the number of STFT frames fed to the model per inference call.
        /// </summary>
        private const int PATCH_LENGTH = 512;

        private const string INF_MODEL_2STEMS = "mod_2stems_ckpt.zip";
        private const string INF_MODEL_4STEMS = "mod_4stems_ckpt.zip";
        private const string INF_MODEL_5STEMS = "mod_5stems_ckpt.zip";

        /// <summary>
        /// SeparateDirectory passes on only files with these extensions, compared
        /// case-insensitively; other files are skipped without a message.
        /// </summary>
        static readonly HashSet<string> TargetExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".wav", ".mp3", ".mp4", ".m4a", ".wma", ".flac"
        };

        /// <summary>
        /// These are the graph operations whose outputs are read as stems; entry i pairs with
        /// StemNames entry i, since SeparateFile indexes both by the same stem number.
        /// </summary>
        static Dictionary<int, string[]> StemOutputOperationNames = new Dictionary<int, string[]>
        {
            { 2, new string[] { "out_6/mul", "out_13/mul" } },
            { 4, new string[] { "out_6/mul", "out_13/mul", "out_20/mul", "out_27/mul" } },
            { 5, new string[] { "out_1/mul", "out_2/mul", "out_3/mul", "out_4/mul", "out_5/mul" } },
        };

        static Dictionary<int, string[]> StemNames = new Dictionary<int, string[]>
        {
            { 2, new string[] { "vocals", "accompaniment" } },
            { 4, new string[] { "vocals", "drums", "bass", "other" } },
            { 5, new string[] { "vocals", "piano", "drums", "bass", "other" } },
        };

        private string modelFile;
        /// <summary>
        /// Stored on each Separate call and read by SeparateFile to choose the patch width.
        /// </summary>
        private bool extend16kHz;

        /// <summary>
        /// Sets how many low-frequency bins are sent to the model. One bin spans 44100/4096 ≈ 10.8
        /// Hz, so 1024 bins reach about 11 kHz and 1536 about 16.5 kHz; bins above stay zero in the
        /// output.
        /// </summary>
        private const int PatchFreq11kHz = 1024;
        private const int PatchFreq16kHz = 1536;
        private const int TargetSampleRate = 44100;

        /// <summary>
        /// 実行中のスレッドが存在するか？
        /// </summary>
        public bool Running { get; private set; }

        public int NumOfStems { get; private set; }
        /// <summary>
        /// None of the progress callbacks is null-checked, so each must be set before Prepare or
        /// Separate runs; Reporter serves Prepare, and the other two serve separation.
        /// </summary>
        public Action<string> Reporter { get; set; }
        public Action<string> SeparationReporter { get; set; }
        public Action<string> SeparationDetailReporter { get; set; }

        private string infModelFile;
        private Graph graph;
        private Session sess;
        /// <summary>
        /// Set by Terminate or Release and polled between steps; Prepare and Separate clear it when
        /// they start, so a request made before they begin has no effect.
        /// </summary>
        private bool terminate;

        private FftProcessor fftProcessor;

        /// <summary>
        /// Only 2, 4 and 5 stems pick an inference model file; any other count leaves infModelFile
        /// null and has no entries in the name tables.
        /// </summary>
        public Separator(int stems, string modelFile)
        {
            NumOfStems = stems;
            this.modelFile = modelFile;
            switch (stems)
            {
                case 2:
                    infModelFile = INF_MODEL_2STEMS;
                    break;
                case 4:
                    infModelFile = INF_MODEL_4STEMS;
                    break;
                case 5:
                    infModelFile = INF_MODEL_5STEMS;
                    break;
            }

            fftProcessor = new FftProcessor(N_FFT, HOP_LENGTH);
        }

        public void Terminate()
        {
            terminate = true;
        }

        /// <summary>
        /// チェックポイントから重みを探しだし、重みを使用する推論用モデルへ読み込む。
        /// </summary>
        public bool Prepare()
        {
            // Running is set before the try so that the finally always clears it, letting a
            // waiting Release proceed. The method returns false when interrupted, and exceptions
            // propagate after the temp directories are removed.
            Running = true;
            string ckptTmpDir = null;
            string infCkptDir = null;
            try
            {
                terminate = false;

                Reporter("Spleeterのモデルをテンポラリディレクトリに展開しています。");
                ckptTmpDir = CheckpointLoader.ExtractTgzCheckpoint(modelFile);
                if (terminate) return false;

                Reporter("重みを読み込んでいます。");
                var weights = ExtractWeights(ckptTmpDir);
                if (terminate) return false;

                Reporter("テンポラリファイルを消去しています。");
                // Setting the path to null after deleting keeps the finally block from deleting it
                // a second time.
                CheckpointLoader.DeleteTmpDir(ckptTmpDir); ckptTmpDir = null;
                if (terminate) return false;

                Reporter("推論用モデルをテンポラリディレクトリに展開しています。");
                infCkptDir = CheckpointLoader.ExtractZipCheckpoint(infModelFile);
                if (terminate) return false;

                Reporter("推論用モデルを読み込んでいます。");
                PrepareGraph(infCkptDir);
                if (terminate) return false;

                Reporter("重みを設定しています。");
                SetWeights(weights);
                if (terminate) return false;

                Reporter("テンポラリファイルを消去しています。");
                CheckpointLoader.DeleteTmpDir(infCkptDir); infCkptDir = null;
            }
            finally
            {
                if (infCkptDir != null)
                    CheckpointLoader.DeleteTmpDir(infCkptDir);
                if (ckptTmpDir != null)
                    CheckpointLoader.DeleteTmpDir(ckptTmpDir);
                Running = false;
            }

            return true;
        }

        /// <summary>
        /// Restores the checkpoint in its own graph and session, both disposed on return, and reads
        /// every global variable in one run; the result maps each variable name to its value for
        /// SetWeights.
        /// </summary>
        public Dictionary<string, NDArray> ExtractWeights(string ckptDir)
        {
            using (var g = tf.Graph().as_default())
            {
                using (var s = tf.Session(g))
                {
                    var saver = tf.train.import_meta_graph(Path.Combine(ckptDir, "model.meta"));
                    var checkpoint = tf.train.latest_checkpoint(ckptDir);
                    saver.restore(s, checkpoint);

                    var weights = new Dictionary<string, NDArray>();

                    var variables = tf.global_variables();
                    var tensors = new List<Tensor>();
                    foreach (var v in variables)
                    {
                        tensors.Add(v.AsTensor());
                    }
                    var result = s.run(tensors.ToArray());

                    for (var i = 0; i < variables.Length; i++)
                    {
                        var k = variables[i].Name;
                        var v = result[i];
                        weights[k] = v;
                    }

                    return weights;
                }
            }
        }

        private void PrepareGraph(string infCkptDir)
        {
            // The inference graph and session are kept in fields and stay alive for later Separate
            // calls until Release disposes them.
            graph = tf.Graph().as_default();
            sess = tf.Session(graph);

            var infSaver = tf.train.import_meta_graph(Path.Combine(infCkptDir, "model.meta"));
            var infCheckpoint = tf.train.latest_checkpoint(infCkptDir);
            infSaver.restore(sess, infCheckpoint);
        }

        /// <summary>
        /// 重みを代入する。
        /// </summary>
        private void SetWeights(Dictionary<string, NDArray> weights)
        {
            // Builds one assign op per weight that has a same-named tensor in the inference graph,
            // then runs them all together in a single session call.
            var ops = new List<Operation>();
            foreach (var name in weights.Keys)
            {
                try
                {
                    var vTensor = graph.get_tensor_by_name(name);
                    var vWeight = tf.convert_to_tensor(weights[name]);
                    var op = gen_resource_variable_ops.assign_variable_op(vTensor, vWeight);
                    ops.Add(op);
                }
                catch (KeyError)
                {
                    // モデルのメタデータのうち入力または出力と関係のないデータ
                    continue;
                }
            }
            sess.run(ops.ToArray());
        }

        /// <summary>
        /// 推論を実行する。
        /// </summary>
        public bool Separate(string target, bool targetIsDir, string outDir, bool extend16kHz)
        {
            // The method returns false when interrupted or when a file or directory step fails;
            // the completion message is sent only on success.
            Running = true;
            terminate = false;
            this.extend16kHz = extend16kHz;
            try
            {
                // Makes the prepared graph the default again on the calling thread before names
                // are looked up and the session runs.
                graph = graph.as_default();
                bool result;
                if (targetIsDir) result = SeparateDirectory(sess, graph, target, outDir);
                else result = SeparateFile(sess, graph, target, outDir);
                if (terminate) SeparationReporter("処理を中断しました。");
                else if (result) SeparationReporter("完了しました。");
                return result;
            }
            finally
            {
                Running = false;
                terminate = false;
            }
        }

        private bool SeparateDirectory(Session sess, Graph defGraph, string dir, string outDir)
        {
            // Mirrors the input tree: each subdirectory gets a same-named output folder and is
            // processed before the directory's own files, and the first failure anywhere aborts
            // the whole walk.
            foreach (var d in Directory.GetDirectories(dir))
            {
                if (terminate) return false;
                var name = Path.GetFileName(d);
                var outSubDir = Path.Combine(outDir, name);
                try
                {
                    Directory.CreateDirectory(outSubDir);
                }
                catch (Exception)
                {
                    SeparationReporter($"出力先ディレクトリを作成できません: {outSubDir}");
                    return false;
                }
                if (!SeparateDirectory(sess, defGraph, d, outSubDir)) return false;
            }
            foreach (var f in Directory.GetFiles(dir))
            {
                if (terminate) return false;
                if (!TargetExtensions.Contains(Path.GetExtension(f))) continue;
                if (!SeparateFile(sess, defGraph, f, outDir)) return false;
            }
            return true;
        }

        /// <summary>
        /// Requests termination and spins until the worker clears Running, so it must be called
        /// from a thread other than the one running Prepare or Separate; Prepare is needed again
        /// before separating afterwards.
        /// </summary>
        public void Release()
        {
            terminate = true;
            while (Running)
            {
                System.Threading.Thread.Sleep(10);
            }
            if (sess != null)
            {
                sess.Dispose();
                sess = null;
            }
            if (graph != null)
            {
                graph.Dispose();
                graph = null;
            }
        }

        /// <summary>
        /// Processes one track end to end; it returns false on a load error, an output-folder error
        /// or interruption, and reports the first two through SeparationReporter.
        /// </summary>
        public bool SeparateFile(Session sess, Graph defGraph, string musicPath, string outDir)
        {
            var musicFileName = Path.GetFileName(musicPath);
            SeparationReporter("処理中: " + musicFileName);
            var musicName = Path.GetFileNameWithoutExtension(musicPath);

            // Each track writes into a folder named after the file without its extension, so two
            // files that differ only in extension share that folder.
            var outSubDir = Path.Combine(outDir, musicName);
            try
            {
                Directory.CreateDirectory(outSubDir);
            }
            catch (Exception)
            {
                SeparationReporter($"楽曲出力先ディレクトリを作成できません: {outSubDir}");
                return false;
            }

            SeparationDetailReporter("データを読み込んでいます。");
            // 記録してある通り、torch.stftの仕様から左右それぞれとしてSTFTを実行する。
            (var wavL, var wavR) = LoadMusicFile(musicPath, out string errMsg);
            if (errMsg != null)
            {
                SeparationReporter($"{musicFileName}: {errMsg}");
                return false;
            }

            if (terminate) return false;

            SeparationDetailReporter("LチャネルをSTFT。");
            Complex[,] waveStftL = fftProcessor.Stft(wavL);
            if (terminate) return false;

            SeparationDetailReporter("RチャネルをSTFT。");
            Complex[,] waveStftR = fftProcessor.Stft(wavR);
            if (terminate) return false;

            SeparationDetailReporter("変数を初期化しています。");
            // 処理単位として、時間512×周波数patchFreqのパッチに分ける。
            var nSpec = waveStftL.GetLength(0);
            var audioSignalLen = waveStftL.GetLength(1);
            // Rounds up to whole patches: 1000 frames give (1000 + 511) / 512 = 2 patches, and the
            // last 24 frames of the second patch stay zero.
            var patchNum = (audioSignalLen + PATCH_LENGTH - 1) / PATCH_LENGTH;

            var patchFreq = extend16kHz ? PatchFreq16kHz : PatchFreq11kHz;

            var outputPatches = new float[NumOfStems][];
            for (var stem = 0; stem < NumOfStems; stem++)
            {
                // Each stem's buffer holds all patches back to back in the model's time,
                // frequency, channel order, so element t·patchFreq·2 + f·2 + ch belongs to frame t
                // of the whole track.
                outputPatches[stem] = new float[patchNum * PATCH_LENGTH * patchFreq * 2];
            }

            if (terminate) return false;

            for (var patchNo = 0; patchNo < patchNum; patchNo++)
            {
                if (terminate) return false;

                var progress = $"[{patchNo + 1}/{patchNum}] ";
                SeparationDetailReporter(progress + "入力データをコピー中。");

                var data = new float[PATCH_LENGTH * patchFreq * 2]; // 512×patchFreq, ステレオ, float32

                for (var t = 0; t < PATCH_LENGTH; t++)
                {
                    var signalPos = patchNo * PATCH_LENGTH + t;
                    if (signalPos >= audioSignalLen) break; // 最後で余りが出た分はゼロのまま
                    var dataPos = t * patchFreq * 2;
                    for (var f = 0; f < patchFreq; f++)
                    {
                        // NAudio's forward FFT divides by the transform length, so multiplying by
                        // N_FFT gives the model unscaled magnitudes; phase is dropped here and
                        // taken from the original STFT later.
                        data[dataPos + f * 2] = Magnitude(waveStftL[f, signalPos]) * N_FFT;
                        data[dataPos + f * 2 + 1] = Magnitude(waveStftR[f, signalPos]) * N_FFT;
                    }
                }

                if (terminate) return false;

                SeparationDetailReporter(progress + "推論中。");

                // The row-major shape (1, 512, patchFreq, 2) matches the index order used to fill
                // data.
                NDArray x = new NDArray(data, new Shape(1, PATCH_LENGTH, patchFreq, 2), 'C');

                var inputTensor = defGraph.OperationByName("input_1").outputs[0];
                var outputTensors = new List<Tensor>();
                foreach (var op in StemOutputOperationNames[NumOfStems])
                {
                    outputTensors.Add(defGraph.OperationByName(op).outputs[0]);
                }

                var result = sess.run(
                  outputTensors.ToArray(),
                  new FeedItem(inputTensor, x));

                if (terminate) return false;

                SeparationDetailReporter(progress + "出力データをコピー中。");
                for (var stem = 0; stem < NumOfStems; stem++)
                {
                    var resultI = result[stem].ToArray<float>();
                    var outStart = patchNo * PATCH_LENGTH * patchFreq * 2;
                    // Copying at outStart keeps the whole-track layout that the mask loop relies
                    // on; each result is expected to have the same element count as the input
                    // patch.
                    Array.Copy(resultI, 0, outputPatches[stem], outStart, resultI.Length);
                }
            }

            if (terminate) return false;

            // 周波数ごとに、各stemの生成値の二乗をすべてのstemで合計した値で正規化し、
            // 各stemのマスクとして使う。
            SeparationDetailReporter("各stemの出力を合計しています。");
            // Sums the squared outputs over all stems for each frame, bin and channel; the added
            // 1e-10 keeps the division defined when every stem outputs zero.
            var denominator = new float[patchNum * PATCH_LENGTH * patchFreq * 2];
            for (var stem = 0; stem < NumOfStems; stem++)
            {
                for (var i = 0; i < denominator.Length; i++)
                {
                    denominator[i] += outputPatches[stem][i] * outputPatches[stem][i];
                }
            }
            for (var i = 0; i < denominator.Length; i++)
            {
                denominator[i] += 1e-10f;
            }

            if (terminate) return false;

            for (var stem = 0; stem < NumOfStems; stem++)
            {
                var mask = new float[patchNum * PATCH_LENGTH * patchFreq * 2];
                for (var i = 0; i < mask.Length; i++)
                {
                    // The masks over all stems add up to one: outputs 3 and 1 give 9/10 and 1/10,
                    // and all-zero outputs give 1/N each because of the 1e-10/N term.
                    mask[i] = (outputPatches[stem][i] * outputPatches[stem][i] + 1e-10f / NumOfStems) / denominator[i];
                }
                outputPatches[stem] = null; // 参照をGCに委ねる
                GC.Collect(); // メモリ圧迫のためGC

                // 左右2バージョンの波形をリストする。
                var wavOut = new float[2][];

                for (var channel = 0; channel < 2; channel++)
                {
                    string str_channel;
                    if (channel == 0) str_channel = "L";
                    else str_channel = "R";

                    if (terminate) return false;

                    SeparationDetailReporter($"stem {StemNames[NumOfStems][stem]} {str_channel}のスペクトログラムを計算しています。");

                    var channelStft = channel == 0 ? waveStftL : waveStftR;
                    var maskedStft = new Complex[nSpec, audioSignalLen];

                    for (var t = 0; t < audioSignalLen; t++)
                    {
                        // The mask is indexed by the whole-track frame t; only bins below
                        // patchFreq get masked values, and higher bins keep their default zero.
                        var signalPos = t * patchFreq * 2;
                        for (var f = 0; f < patchFreq; f++)
                        {
                            // stemのマスク値
                            float outputFT = mask[signalPos + f * 2 + channel];
                            maskedStft[f, t] = new Complex
                            {
                                X = channelStft[f, t].X * outputFT,
                                Y = channelStft[f, t].Y * outputFT
                            };
                        }
                    }

                    if (terminate) return false;

                    SeparationDetailReporter($"stem {StemNames[NumOfStems][stem]} {str_channel}をISTFT。");
                    // Both channels come from STFTs with equal frame counts, so wavOut[0] and
                    // wavOut[1] have the equal length that SaveWav requires.
                    wavOut[channel] = fftProcessor.Istft(maskedStft);
                }

                if (terminate) return false;

                SeparationDetailReporter($"stem {StemNames[NumOfStems][stem]}をWAVへ出力しています。");
                var outWavName = Path.Combine(outSubDir, musicName + "_" + StemNames[NumOfStems][stem] + ".wav");
                SaveWav(wavOut[0], wavOut[1], outWavName);

                GC.Collect();
            }

            // Clears both status lines once the track is done.
            SeparationReporter("");
            SeparationDetailReporter("");
            return true;
        }

        private float Magnitude(Complex complex)
        {
            return (float)Math.Sqrt(complex.X * complex.X + complex.Y * complex.Y);
        }

        /// <summary>
        /// NAudio's default WaveFormat is 44.1 kHz, 16-bit stereo, so samples are written
        /// interleaved L then R and clamped to [-1, 1] before conversion to 16-bit.
        /// </summary>
        private static void SaveWav(float[] wavL, float[] wavR, string outWavName)
        {
            using (var wfw = new NAudio.Wave.WaveFileWriter(outWavName, new NAudio.Wave.WaveFormat()))
            {
                for (var i = 0; i < wavL.Length; i++)
                {
                    wfw.WriteSample(Math.Min(1.0f, Math.Max(-1.0f, wavL[i])));
                    wfw.WriteSample(Math.Min(1.0f, Math.Max(-1.0f, wavR[i])));
                }
            }
        }

        /// <summary>
        /// 音源を読み込む。
        /// </summary>
        /// <param name="path">音源へのパス</param>
        /// <param name="errMsg">エラーパターンになる場合、エラーメッセージが入る。エラーでなければnull。</param>
        /// <returns>(Lチャネルの時系列, Rチャネルの時系列)</returns>
        private (float[], float[]) LoadMusicFile(string path, out string errMsg)
        {
            float[] outL;
            float[] outR;

            // MediaFoundationReader decodes any format Media Foundation supports to PCM; only
            // stereo at 44100 Hz is accepted, and other input sets errMsg instead of throwing.
            using (var mf = new NAudio.Wave.MediaFoundationReader(path))
            {
                if (mf.WaveFormat.Channels != 2)
                {
                    errMsg = "2チャネルのファイルのみ対応しています。";
                    return (null, null);
                }
                if (mf.WaveFormat.SampleRate != TargetSampleRate)
                {
                    errMsg = $"サンプリングレートは{TargetSampleRate}Hzのみ対応しています。";
                    return (null, null);
                }
                // mf.Length counts 16-bit PCM bytes, and each 2-byte sample becomes a 4-byte
                // float, hence the doubling: one second is 176400 bytes, 352800 float bytes, 88200
                // floats and 44100 samples per channel.
                var lenSample = (int)mf.Length * 2; // floatに変換した後のbyte長
                var lenFloat = lenSample / 4; // float値の数
                var lenWaveForm = lenFloat / 2; // 波形データの1系列データ当たりの数
                var converted = new NAudio.Wave.Wave16ToFloatProvider(mf);
                var sampleSource = new NAudio.Wave.WaveBuffer(lenSample);
                converted.Read(sampleSource, 0, lenSample);
                outL = new float[lenWaveForm];
                outR = new float[lenWaveForm];
                // De-interleaves the L,R pairs; stepping by 2 while i < lenFloat − 1 keeps i + 1
                // inside the buffer.
                for (var i = 0; i < lenFloat - 1; i += 2)
                {
                    outL[i / 2] = sampleSource.FloatBuffer[i];
                    outR[i / 2] = sampleSource.FloatBuffer[i + 1];
                }
            }

            errMsg = null;
            return (outL, outR);
        }

    }
}
