using SignalStudio;
using SignalStudio.Hardware.Playback;
using Xunit;

namespace M8195Duc.Tests
{
    public class InstrumentTests : DeviceTests
    {
        // Sends are not answered: a query on the same session waits until they are done.
        private static void AssertNoError(Connection connection)
        {
            // :SYST:ERR? must answer 0,"No error", so every send was accepted as well as
            // completed.
            Assert.Equal("0,\"No error\"", connection.Get<SignalStudio.M8195Duc>().Query(":SYST:ERR?"));
        }

        [Fact]
        public void ConnectChecksTheInstrument()
        {
            Assert.True(this.playback.Connect());

            Assert.True(this.playback.IsConnected);
            // The identity comes from the device: its resource must report model M8195A and find
            // option 004.
            Assert.Equal("M8195A", this.playback.Driver.HardwareResource.ModelNumber);
            Assert.True(this.playback.Driver.HardwareResource.CheckAny("004", false));
        }

        [Fact]
        public void DisconnectClearsTheResource()
        {
            this.playback.Connect();

            this.playback.Disconnect();

            Assert.False(this.playback.IsConnected);
            // After Disconnect the resource keeps no model number and finds no options.
            Assert.Equal(string.Empty, this.playback.Driver.HardwareResource.ModelNumber);
            Assert.False(this.playback.Driver.HardwareResource.CheckAny("004", false));
        }

        [Fact]
        public void AnotherModelOrNoAnswerIsNotConnected()
        {
            // An M8190A answers but is the wrong model, so Connect returns false rather than
            // throwing.
            this.device.Model = "M8190A";
            Assert.False(this.playback.Connect());

            this.device.Model = "M8195A";
            // With the device stopped nothing answers. Connect still returns false, and the
            // resource is not Connected.
            this.device.Stop();
            Assert.False(this.playback.Connect());
            Assert.False(this.playback.Driver.HardwareResource.Connected);
        }

        [Theory]
        [InlineData("16G", "3.0.10.0")]
        [InlineData("002,16G", "3.0.9.0")]
        public void ConnectRefusesAnInstrumentWithoutAChannelOptionOrOnOldFirmware(string options, string firmware)
        {
            this.device.Options = options;
            this.device.Firmware = firmware;

            Assert.Throws<InvalidInstrumentException>(() => this.playback.Connect());
        }

        [Fact]
        public void SettingsGoToTheInstrumentAndBack()
        {
            M8195DucModel model = this.playback.M8195DucModel;
            // Each value below has a SCPI setting on the device, checked after the session closes.
            // 60e9 is written as 60000000000, divider 2 as DIV2 and Internal as INT.
            model.SampleRate = 60e9;
            model.SampleRateDivider = 2;
            model.ReferenceSource = AxieAwgReferenceSource.Internal;
            model.FirScale = 0.8;
            model.Voltage = 0.3;
            model.OutputState = false;

            using (Connection connection = this.playback.Build())
            {
                this.playback.UpdateModelToInstrument(connection);
                AssertNoError(connection);
            }

            Assert.Equal("60000000000", this.device.Settings["FREQ:RAST"]);
            Assert.Equal("DIV2", this.device.Settings["INST:MEM:EXT:RDIV"]);
            Assert.Equal("INT", this.device.Settings["SOUR:ROSC:SOUR"]);
            Assert.Equal("0.8", this.device.Settings["OUTP:FILT:QRAT:SCAL"]);
            Assert.Equal("0.3", this.device.Settings["VOLT"]);
            Assert.Equal("0", this.device.Settings["OUTP"]);

            // The reverse direction: the device's strings are parsed back, 5.5E10 to 55e9, DIV4 to
            // 4 and AXI to Axie.
            this.device.Settings["FREQ:RAST"] = "5.5E10";
            this.device.Settings["INST:MEM:EXT:RDIV"] = "DIV4";
            this.device.Settings["SOUR:ROSC:SOUR"] = "AXI";
            this.device.Settings["OUTP:FILT:QRAT:SCAL"] = "0.5";
            this.device.Settings["VOLT"] = "0.9";
            this.device.Settings["OUTP"] = "1";
            using (Connection connection = this.playback.Build())
            {
                this.playback.UpdateInstrumentToModel(connection);
            }

            Assert.Equal(55e9, model.SampleRate);
            Assert.Equal(4, model.SampleRateDivider);
            Assert.Equal(AxieAwgReferenceSource.Axie, model.ReferenceSource);
            Assert.Equal(0.5, model.FirScale);
            Assert.Equal(0.9, model.Voltage);
            Assert.True(model.OutputState);
        }

        [Theory]
        [InlineData(true, ":ABOR|:INST:MEM:EXT:RDIV DIV4|:INIT:IMM")]
        [InlineData(false, ":INST:MEM:EXT:RDIV DIV4")]
        public void ChangingTheDividerRestartsARunningInstrument(bool running, string sent)
        {
            // The device is given a 512-byte trace and set running or stopped before the divider
            // changes.
            this.device.Trace = new byte[512];
            this.device.Running = running;
            this.playback.M8195DucModel.SampleRateDivider = 4;

            using (Connection connection = this.playback.Build())
            {
                this.playback.UpdateModelToInstrument(connection);
                AssertNoError(connection);
            }

            string received = string.Join("|", this.device.Received);
            // Received is joined with |, so the match needs a query ending in ? just before the
            // sequence and another message after it. A running device gets :ABOR before the
            // divider and :INIT:IMM after it, and Running ends as it began.
            Assert.Contains("?|" + sent + "|", received);
            Assert.Equal(running, this.device.Running);
        }

        [Fact]
        public void AWaveformNeedingALicenceTheInstrumentLacksIsRefused()
        {
            // GetExtOptions is empty for this device.
            Assert.Equal(string.Empty, this.playback.GetExtOptions());

            IQDownloader downloader = this.playback.CreateDownloader();
            // A waveform tagged DigitalPredistortion must make Run throw
            // InvalidInstrumentException. No :ABORt may have been sent, so the refusal comes
            // before the instrument is stopped.
            downloader.Waveform = new SmallWaveform64(new Complex[256]) { Feature = "DigitalPredistortion" };
            using (Connection connection = this.playback.Build())
            {
                Assert.Throws<InvalidInstrumentException>(() => downloader.Run(connection));
            }

            Assert.DoesNotContain(":ABORt", this.device.Received);
        }
    }
}
