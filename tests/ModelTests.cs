/*
 * Model tests build the playback through Host.Playback without starting a device, so they check
 * model logic only. They cover what composition exports and how UpdateSampleRate and Couple derive
 * the oversampling ratio, divider, DAC rate and carrier. They also check when a clipped rate is
 * warned of in the Log, CheckError's carrier warning, how the reference frequency is shown and
 * which view model the panel gets.
 */
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using SignalStudio;
using SignalStudio.Hardware.Capture;
using SignalStudio.Hardware.Playback;
using Xunit;

namespace M8195Duc.Tests
{
    public class ModelTests
    {
        [Fact]
        public void TheHostFindsThePlaybackAndItsDriver()
        {
            // Composition must export a playback named M8195Duc and exactly one Instrument, of
            // type M8195Duc.
            CompositionContainer container = Example.Program.Compose();
            PlaybackModel playback = container.GetExportedValues<PlaybackModel>().Single(p => p.Name == "M8195Duc");

            Assert.Equal("M8195A DUC", playback.DisplayName);
            Assert.Equal(4, playback.Sequence);
            Assert.True(playback.CanSupportVoltage() && playback.IsScpi);
            // It is a SCPI instrument that supports voltage but not amplitude or power sweep.
            Assert.False(playback.CanSupportAmplitude() || playback.CanSupportPowerSweep());
            Assert.IsType<SignalStudio.M8195Duc>(container.GetExportedValues<Instrument>().Single());
        }

        /// <summary>
        /// The DAC rate is the rate times the ratio: 200e6 × 324 = 64.8e9 and 1e9 × 64 = 64e9. The
        /// divider stays at 1, and SampleClock keeps the requested rate.
        /// </summary>
        [Theory]
        [InlineData(200e6, 324, 64.8e9)]
        [InlineData(1e9, 64, 64e9)]
        public void UpdateSampleRateKeepsTheDacRateInRange(double rate, int osr, double dacRate)
        {
            M8195PlaybackModel playback = Host.Playback();

            playback.UpdateSampleRate(rate);

            Assert.Equal(osr, playback.M8195DucModel.OversamplingRatio);
            Assert.Equal(1, playback.M8195DucModel.SampleRateDivider);
            Assert.Equal(dacRate, playback.M8195DucModel.SampleRate);
            Assert.Equal(rate, playback.SampleClock);
        }

        [Fact]
        public void TheCarrierLowersTheDividerAndIsClippedToNyquist()
        {
            M8195PlaybackModel playback = Host.Playback();
            M8195DucModel model = playback.M8195DucModel;
            // Starting from divider 4, a 10 GHz carrier must bring the divider down to 2. A 40 GHz
            // carrier is then clipped to the Nyquist frequency, SampleRate / SampleRateDivider /
            // 2.
            model.SampleRateDivider = 4;

            model.CarrierFrequency = 10e9;
            playback.Couple(model.CarrierFrequencySetting);
            Assert.Equal(2, model.SampleRateDivider);

            model.CarrierFrequency = 40e9;
            playback.Couple(model.CarrierFrequencySetting);
            Assert.Equal(model.SampleRate / model.SampleRateDivider / 2, model.CarrierFrequency);
        }

        [Theory]
        [InlineData(true, 2)]
        [InlineData(false, 0)]
        public void AClippedDacRateIsWarnedOfWhenSelected(bool selected, int warnings)
        {
            StringWriter log = new StringWriter();
            M8195PlaybackModel playback = Host.Playback(log);
            playback.Selected = selected;
            playback.UpdateSampleRate(200e6);

            // 400 × 200e6 would give 80e9, but the DAC rate is clipped to 65e9. The Log gets two
            // warning lines only while the playback is Selected.
            playback.M8195DucModel.OversamplingRatio = 400;
            playback.SampleClock = 200e6;
            playback.Couple(playback.M8195DucModel.OversamplingRatioSetting);

            Assert.Equal(65e9, playback.M8195DucModel.SampleRate);
            // Log prefixes each line with Warning: . Splitting on \n leaves a trailing \r on
            // Windows line ends, which does not affect StartsWith.
            Assert.Equal(warnings, log.ToString().Split('\n').Count(l => l.StartsWith("Warning: The expected M8195A DAC")));
        }

        [Fact]
        public void CheckErrorWarnsWhenTheAnalyzerIsOffTheCarrier()
        {
            M8195PlaybackModel playback = Host.Playback();
            // With the carrier at 2e9, an analyzer at 2.1e9 gets a warning and one at 2e9 gets an
            // empty string.
            playback.Frequency = 2e9;

            Assert.StartsWith("Warning! Carrier frequency", playback.CheckError(new CaptureModel { Frequency = 2.1e9 }));
            Assert.Equal(string.Empty, playback.CheckError(new CaptureModel { Frequency = 2e9 }));
        }

        [Theory]
        [InlineData(AxieAwgReferenceSource.Internal, "100 MHz")]
        [InlineData(AxieAwgReferenceSource.Axie, "100 MHz")]
        [InlineData(AxieAwgReferenceSource.External, "10 MHz")]
        public void TheReferenceFrequencyShowsTheSourcesFrequency(AxieAwgReferenceSource source, string shown)
        {
            // ToString passes the model to the setting's converter, so the text depends on
            // ReferenceSource. For example, 100e6 has exponent 6, which gives the prefix M and the
            // text 100 MHz.
            M8195DucModel model = Host.Playback().M8195DucModel;
            model.ReferenceSource = source;

            Assert.Equal(shown, model.ReferenceFrequencySetting.ToString());
        }

        [Fact]
        public void ThePanelsViewModelHoldsThePlayback()
        {
            M8195PlaybackModel playback = Host.Playback();

            // CreateViewModel must return an M8195PlaybackViewModel that holds this same playback.
            M8195PlaybackViewModel viewModel = Assert.IsType<M8195PlaybackViewModel>(playback.CreateViewModel());

            Assert.Same(playback, viewModel.PlaybackModel);
        }
    }
}
