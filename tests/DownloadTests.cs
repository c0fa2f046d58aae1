using System;
using System.IO;
using System.Linq;
using SignalStudio;
using SignalStudio.Hardware.Playback;
using Xunit;

namespace M8195Duc.Tests
{
    public class DownloadTests : DeviceTests
    {
        /// <summary>
        /// A constant 1 + 0j baseband, so after up-conversion the trace can be checked against a
        /// plain cosine at the carrier.
        /// </summary>
        private static Complex[] Tone(int length)
        {
            return Enumerable.Repeat(new Complex(1, 0), length).ToArray();
        }

        // Every DAC byte, read as signed, follows 127 cos of the carrier.
        private void AssertTheTraceFollowsTheCarrier(long samples)
        {
            // The trace holds two bytes per DAC sample. The even bytes are checked here, and
            // AnIQArrayIsUpConvertedAndPlayed checks the odd ones.
            Assert.Equal(samples * 2, this.device.Trace.Length);
            M8195DucModel model = this.playback.M8195DucModel;
            // The DAC rate is SampleRate / SampleRateDivider. The cycle count is floored to a
            // whole number, so the expected cosine is periodic over the whole trace. Each sample
            // may differ from 127 cos by up to 2 for rounding.
            double cycles = Math.Floor(model.CarrierFrequency * samples / (model.SampleRate / model.SampleRateDivider));
            for (long i = 0; i < samples; i++)
            {
                double expected = 127 * Math.Cos(2 * Math.PI * cycles * i / samples);
                Assert.True(Math.Abs((sbyte)this.device.Trace[i * 2] - expected) <= 2, "sample " + i);
            }
        }

        [Fact]
        public void AnIQArrayIsUpConvertedAndPlayed()
        {
            // At 200 MS/s the playback picks an oversampling ratio of 324 (see ModelTests), so
            // 1000 input samples become 324000 DAC samples. The 2592000 checked below is 8 ×
            // 324000.
            this.playback.UpdateSampleRate(200e6);

            Assert.True(this.playback.Download(Tone(1000), "tone"));

            this.AssertTheTraceFollowsTheCarrier(2592000);
            for (int i = 0; i < 2592000; i++)
            {
                // The odd byte is 1 only over the first 32400 = 100 × 324 DAC samples of each
                // 324000-sample period, the span of the first 100 input samples, and 0 elsewhere.
                Assert.Equal(i % 324000 < 100 * 324 ? 1 : 0, this.device.Trace[i * 2 + 1]);
            }

            // All three outputs named here must read 1 once the download is done.
            Assert.Equal(new[] { "1", "1", "1" }, new[] { "OUTP", "OUTP3", "OUTP4" }.Select(o => this.device.Settings[o]));
        }

        [Fact]
        public void ALongWaveformIsInterpolatedBlockByBlock()
        {
            // With a ratio of 256, the 82000-sample tone becomes 82000 × 256 = 20992000 DAC
            // samples, and every one of them must follow the carrier.
            this.playback.M8195DucModel.OversamplingRatio = 256;

            Assert.True(this.playback.Download(Tone(82000), "long"));

            this.AssertTheTraceFollowsTheCarrier(82000 * 256);
        }

        [Fact]
        public void ALongWaveformOffTheGranularityOrAMirroredSpectrumIsRefused()
        {
            // A ratio of 300 with 70001 samples must throw InvalidOperationException. With
            // MirrorSpectrumEnabled, even a short tone must throw NotSupportedException.
            this.playback.M8195DucModel.OversamplingRatio = 300;
            Assert.Throws<InvalidOperationException>(() => this.playback.Download(Tone(70001), "long"));

            this.playback.MirrorSpectrumEnabled = true;
            Assert.Throws<NotSupportedException>(() => this.playback.Download(Tone(1000), "mirrored"));
        }

        [Fact]
        public void AWaveformFileIsReadByTheHostsReader()
        {
            string file = Path.GetTempFileName();
            // 512 lines of the pair 0.5,-0.5 for the host's reader to parse.
            File.WriteAllLines(file, Enumerable.Repeat("0.5,-0.5", 512));

            Assert.True(this.playback.Download(file, "file"));
            Assert.True(this.device.Running);
            Assert.Throws<FileNotFoundException>(() => this.playback.Download(file + ".missing", "file"));

            // Services is static and shared by every test. Host.Playback registers a new reader
            // for each test, and parallel runs are disabled for the assembly.
            ModelBase.Services.AddService(typeof(WaveformReader), null);
            // With null registered as the WaveformReader, Download returns false instead of
            // throwing.
            Assert.False(this.playback.Download(file, "file"));
            File.Delete(file);
        }
    }
}
