// Stand-in for NAudio's MediaFoundationReader (NAudio.Wasapi), which decodes through Windows Media Foundation
// (mfplat.dll), missing on these machines. It hands the decoding on to NAudio.Core's WaveFileReader, so it reads
// WAV files (16-bit PCM) only; mp3, mp4, m4a, wma and flac are not read.
namespace NAudio.Wave
{
    public class MediaFoundationReader : WaveFileReader
    {
        public MediaFoundationReader(string file) : base(file)
        {
        }
    }
}
