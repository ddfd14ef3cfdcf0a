/*
 * Converts a mono signal to a short-time spectrum and back using NAudio's in-place FFT and a Hann
 * window of nFft samples. Stft pads nFft zeros on each side, windows frames spaced hopSize apart
 * and keeps the nFft/2+1 non-negative bins as [bin, frame]. Istft rebuilds the full spectrum by
 * conjugate symmetry, inverts it, overlap-adds with the same window, rescales and drops the front
 * padding. NAudio's forward transform divides by the length and the inverse does not, so Stft
 * followed by Istft keeps the original amplitude.
 */
using NAudio.Dsp;
using System;

namespace OngenBunriWin
{
    public class FftProcessor
    {
        private readonly int nFft;
        private readonly int hopSize;
        private readonly int winLength;
        private readonly int fftM;
        private readonly float[] window;

        public FftProcessor(int nFft, int hopSize)
        {
            this.nFft = nFft;
            this.hopSize = hopSize;
            winLength = nFft;
            // fftM is the base-2 exponent NAudio's FFT expects, so nFft must be a power of two;
            // 4096 gives 12.
            fftM = (int)Math.Round(Math.Log(nFft, 2));

            window = new float[nFft];
            // Hann
            for (int i = 0; i < nFft; i++)
            {
                window[i] = (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (nFft - 1)));
            }
        }

        public Complex[] Fft(Complex[] signal)
        {
            FastFourierTransform.FFT(true, fftM, signal);
            return signal;
        }
        public Complex[] Ifft(Complex[] spec)
        {
            FastFourierTransform.FFT(false, fftM, spec);
            return spec;
        }

        public Complex[,] Stft(float[] wav)
        {
            float[] padded = new float[wav.Length + nFft * 2];
            for (int i = 0; i < wav.Length; i++)
            {
                padded[nFft + i] = wav[i];
            }

            // With nFft 4096, hop 1024 and 10000 samples, the padded length is 18192, so there are
            // 1 + 14096/1024 = 14 frames.
            var nFrames = 1 + (padded.Length - nFft) / hopSize;
            var nSpec = 1 + nFft / 2;

            var buf = new Complex[winLength];
            var result = new Complex[nSpec, nFrames];

            for (var t = 0; t < nFrames; t++)
            {
                for (var n = 0; n < winLength; n++)
                {
                    buf[n] = new Complex { X = padded[t * hopSize + n] * window[n], Y = 0 };
                }
                Fft(buf);
                for (var n = 0; n < nSpec; n++)
                {
                    result[n, t] = buf[n];
                }
            }

            return result;
        }

        public float[] Istft(Complex[,] stftMatrix)
        {
            var frames = stftMatrix.GetLength(1);
            var expectedOutputLen = nFft + (hopSize * (frames - 1));

            var framedSignal = new float[expectedOutputLen];

            Complex[] realFrames = new Complex[nFft];

            for (var t = 0; t < frames; t++)
            {
                for (var n = 0; n < nFft / 2 + 1; n++)
                {
                    realFrames[n] = stftMatrix[n, t];
                }
                // Fills bins nFft/2+1 to nFft-1 with the conjugates of bins nFft/2-1 down to 1, so
                // the inverse yields a real frame; every slot is rewritten each frame, so the
                // buffer can be reused.
                for (var n = 0; n < nFft / 2 - 1; n++)
                {
                    var d = stftMatrix[1 + n, t];
                    realFrames[nFft - 1 - n] = new Complex { X = d.X, Y = -d.Y };
                }

                var realFrame = Ifft(realFrames);
                var frameOffset = t * hopSize;
                for (var n = 0; n < winLength; n++)
                {
                    framedSignal[frameOffset + n] += window[n] * realFrame[n].X;
                }
            }

            // The window is applied on both analysis and synthesis, and with a quarter-frame hop,
            // as in 4096/1024, the squared Hann windows overlap to about 1.5, which 2/3 cancels.
            for (var n = 0; n < expectedOutputLen; n++)
            {
                framedSignal[n] *= 2f / 3;
            }

            // Drops the leading nFft padding; in the 14-frame example 4096 + 13·1024 − 4096 =
            // 13312 samples remain, more than the 10000 input samples.
            var paddedSignal = new float[expectedOutputLen - nFft];
            for (var n = 0; n < expectedOutputLen - nFft; n++)
            {
                paddedSignal[n] = framedSignal[n + nFft];
            }

            return paddedSignal;
        }
    }
}
