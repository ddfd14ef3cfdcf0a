/*
 * Checks that Istft undoes Stft. A 5000-sample mix of a 440 Hz and a 5 kHz sine at a 44.1 kHz rate
 * goes through FftProcessor(4096, 1024) and back. The output may be longer than the input, but
 * each of its first 5000 samples must match within 1e-3.
 */
using System;
using OngenBunriWin;
using Xunit;

namespace OngenBunriWin.Tests
{
    public class FftProcessorTests
    {
        [Fact]
        public void IstftOfStftGivesTheSignalBack()
        {
            var x = new float[5000];
            for (var i = 0; i < x.Length; i++)
            {
                x[i] = (float)(0.5 * Math.Sin(2 * Math.PI * 440 * i / 44100) + 0.3 * Math.Sin(2 * Math.PI * 5000 * i / 44100));
            }

            var fft = new FftProcessor(4096, 1024);
            var y = fft.Istft(fft.Stft(x));

            Assert.True(y.Length >= x.Length);
            for (var i = 0; i < x.Length; i++)
            {
                Assert.True(Math.Abs(y[i] - x[i]) < 1e-3, $"sample {i}: {y[i]} != {x[i]}");
            }
        }
    }
}
