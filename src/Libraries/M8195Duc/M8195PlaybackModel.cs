/*
 * Playback target for the DUC instrument, exported through MEF so the application can discover it
 * as a PlaybackModel. Most RF properties forward to the contained M8195DucModel, while the
 * baseband clock is derived as DAC rate / divider / oversampling ratio. When the waveform sample
 * rate or the carrier changes, Couple and UpdateSampleRate re-pick the divider and the
 * oversampling ratio so the requested clock fits the DAC's allowed range. Warn logs when that
 * clock cannot be met. Build, Connect and the Download overloads wrap an M8195Duc connection, run
 * an M8195Downloader and report whether the instrument is running.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.IO;
using SignalStudio.Hardware.Capture;
using Caliburn.Micro;

namespace SignalStudio.Hardware.Playback {
    [Export(typeof(PlaybackModel))]
    public class M8195PlaybackModel : PlaybackModel
    {
        // Constructors
        public M8195PlaybackModel()
        {
            // The DUC settings live in a Setting wrapper initialized with a new model; every
            // forwarding property reads through it, so replacing M8195DucModel redirects them all.
            this.M8195DucModelSetting = ModelBase.CreateModelSetting((M8195PlaybackModel x) => x.M8195DucModel).Init(new M8195DucModel());
            this.Name = "M8195Duc";
            this.DisplayName = "M8195A DUC";
            this.Sequence = 4;
        }

        // M8195DUC
        public Setting<M8195DucModel> M8195DucModelSetting;
        public M8195DucModel M8195DucModel
        {
            get { return this.M8195DucModelSetting.Value; }
            set { this.M8195DucModelSetting.Value = value; }
        }

        // RF 
        public override double Frequency
        {
            get { return this.M8195DucModel.CarrierFrequency; }
            set { this.M8195DucModel.CarrierFrequency = value; }
        }
        public override DoubleSetting GetFrequencySetting()
        {
            return this.M8195DucModel.CarrierFrequencySetting;
        }
        public override double Amplitude
        {
            // Only stored here: CanSupportAmplitude reports false and nothing in this class sends
            // the value to the instrument.
            get;
            set;
        }
        public override bool CanSupportAmplitude()
        {
            return false;
        }
        public override double Voltage {
            get { return this.M8195DucModel.Voltage; }
            set { this.M8195DucModel.Voltage = value; }
        }
        public override bool CanSupportVoltage()
        {
            return true;
        }
        public override double SampleClock
        {
            // Baseband clock implied by the DAC settings; for example, 800e6 / 2 / 4 = 100e6.
            get { return this.M8195DucModel.SampleRate / this.M8195DucModel.SampleRateDivider / this.M8195DucModel.OversamplingRatio; }
            set
            {
                // Remembers the requested clock and sets the DAC rate to clock × OSR × divider
                // with the current OSR and divider, so 100e6 × 4 × 2 = 800e6. If the DAC rate
                // setting ends up holding another value, the getter no longer equals
                // pendingSampleRate, which is what DoCoupleSampleRate and Warn test.
                this.pendingSampleRate = value;
                this.M8195DucModel.SampleRate = this.PendingM8195SampleRate();
            }
        }
        /// <summary>
        /// Zero means no clock has been requested; DoCoupleSampleRate then adjusts only the
        /// divider.
        /// </summary>
        internal double pendingSampleRate = 0;
        private double PendingM8195SampleRate()
        {
            return this.pendingSampleRate * this.M8195DucModel.OversamplingRatio * this.M8195DucModel.SampleRateDivider;
        }
        public override bool RFOutputEnabled
        {
            get { return this.M8195DucModel.OutputState; }
            set { this.M8195DucModel.OutputState = value; }
        }
        public override Instrument Driver
        {
            get { return this.M8195DucModel.Driver; }
            set { this.M8195DucModel.Driver = value; }
        }
        public override bool CanSupportPowerSweep()
        {
            return false;
        }
        public override bool CanSupportPowerServo()
        {
            return false;
        }
        public override bool CanSupportBurstShapeMasking()
        {
            return false;
        }
        public override bool IsConnected {
            get { return this.M8195DucModel.IsConnected; }
        }
        public override bool IsScpi
        {
            get { return true; }
        }

        public override object CreateViewModel()
        {
            return new M8195PlaybackViewModel(this);
        }

        public override void Couple(Setting currentSetting)
        {
            base.Couple(currentSetting);

            // The divider and OSR are re-picked only when the waveform's rate or the carrier
            // changes, not on every setting.
            if (IsWaveformSampleRateChanged(currentSetting) || currentSetting == this.M8195DucModel.CarrierFrequencySetting)
            {
                DoCoupleSampleRate();
            }

            // Clamps the carrier to half the divided DAC rate, so 60e9 / 2 × 0.5 = 15e9. This runs
            // after any divider change above.
            if (this.M8195DucModel.CarrierFrequency > this.M8195DucModel.SampleRate / this.M8195DucModel.SampleRateDivider * 0.5)
            {
                this.M8195DucModel.CarrierFrequency = this.M8195DucModel.SampleRate / this.M8195DucModel.SampleRateDivider * 0.5;
            }

            this.M8195DucModel.Couple(currentSetting);

            // Warnings are logged only for the selected playback target.
            if (this.Selected == false)
            {
                return;
            }

            Warn(currentSetting);
        }

        public override void UpdateSampleRate(double sampleRate)
        {
            using (this.BeginEdit(System.Reflection.MethodInfo.GetCurrentMethod(), sampleRate))
            {
                // Setting the clock first records pendingSampleRate, which the coupling below then
                // tries to reach.
                this.SampleClock = sampleRate;
                DoCoupleSampleRate();
            }
        }

        /// <summary>
        /// Chooses the divider from the carrier, then, if the requested clock was not met, moves
        /// the divider and OSR until clock × OSR × divider lies between the DAC rate setting's min
        /// and max. It ends by reapplying the requested clock with the new values.
        /// </summary>
        private void DoCoupleSampleRate()
        {
            double max = this.M8195DucModel.SampleRateSetting.Max;
            double min = this.M8195DucModel.SampleRateSetting.Min;
            int sampleRateDivider = this.M8195DucModel.SampleRateDivider;
            // Halves the divider until the carrier is below half of min / divider. With min 40 and
            // divider 4, a carrier of 3 keeps 4 (limit 5), while a carrier of 8 drops to 2 (limit
            // 10).
            while (sampleRateDivider > 1)
            {
                if (this.M8195DucModel.CarrierFrequency < (min / sampleRateDivider / 2))
                {
                    break;
                }

                sampleRateDivider /= 2;
            }

            this.M8195DucModel.SampleRateDivider = sampleRateDivider;

            if (this.pendingSampleRate != 0)
            {
                if (this.SampleClock != this.pendingSampleRate)
                {
                    int osr = this.M8195DucModel.OversamplingRatio;
                    // Too fast: the divider is lowered first, and the OSR only if the divider
                    // alone cannot bring the rate under max. For example, clock 10, OSR 8, divider
                    // 2 and max 100 give 160; divider 1 gives 80, which fits.
                    if (this.PendingM8195SampleRate() > max)
                    {
                        while (sampleRateDivider > 1)
                        {
                            if (this.pendingSampleRate * osr * sampleRateDivider <= max)
                            {
                                break;
                            }
                            sampleRateDivider /= 2;
                        }

                        this.M8195DucModel.SampleRateDivider = sampleRateDivider;

                        if (this.pendingSampleRate * osr * sampleRateDivider > max)
                        {
                            // Rounds the OSR down to a power of two and halves it until the rate
                            // fits, stopping at 1.
                            osr = (int)Math.Pow(2, Math.Floor(Math.Log(this.M8195DucModel.OversamplingRatio, 2)));
                            while (osr > 1)
                            {
                                if (this.pendingSampleRate * osr * sampleRateDivider <= max)
                                {
                                    break;
                                }
                                osr /= 2;
                            }

                            // Covers a ratio below 1, where the power-of-two rounding truncates to
                            // 0.
                            if (osr == 0)
                            {
                                osr = 1;
                            }
                        }

                        // Raises the OSR one step at a time until min is reached, skipping ratios
                        // with a factor above 5; from 6 the next value is 8, because 7 is skipped.
                        while (this.pendingSampleRate * osr * sampleRateDivider < min)
                        {
                            osr++;
                            while (Function.Factorize(osr).Max() > 5)
                            {
                                osr++;
                            }
                        }
                        this.M8195DucModel.OversamplingRatio = osr;
                    }
                    else if (this.PendingM8195SampleRate() < min)
                    {
                        // Too slow: doubles the OSR until the rate reaches min. For example, clock
                        // 10, OSR 1, divider 1, min 50 and max 100 go 20, 40, 80, so the OSR
                        // becomes 8.
                        while (this.pendingSampleRate * osr * sampleRateDivider < max)
                        {
                            osr *= 2;
                            if (this.pendingSampleRate * osr * sampleRateDivider >= min)
                            {
                                break;
                            }
                        }

                        // If the doubling overshot max, steps the OSR down, again skipping ratios
                        // with a factor above 5.
                        while (this.pendingSampleRate * osr * sampleRateDivider > max)
                        {
                            osr--;
                            while (Function.Factorize(osr).Max() > 5)
                            {
                                osr--;
                            }
                        }
                        this.M8195DucModel.OversamplingRatio = osr;
                    }

                    // Recomputes the DAC rate from the requested clock with the new OSR and
                    // divider.
                    this.SampleClock = this.pendingSampleRate;
                }
            }
        }

        private bool previousWarning;
        private void Warn(Setting currentSetting)
        {
            // A warning is due when the waveform's rate changed or when the OSR or divider setting
            // itself was edited.
            bool result = IsWaveformSampleRateChanged(currentSetting);
            if (currentSetting.Owner == this.M8195DucModel)
            {
                if (currentSetting == this.M8195DucModel.OversamplingRatioSetting ||
                    currentSetting == this.M8195DucModel.SampleRateDividerSetting)
                {
                    result = true;
                }
            }

            bool currentWarning = false;
            // Warns only while a clock is requested and the derived clock differs from it. Info is
            // logged only when no clock is requested and the previous call warned.
            if (this.PendingM8195SampleRate() != 0)
            {
                if (this.SampleClock != this.pendingSampleRate)
                {
                    if (result)
                    {
                        currentWarning = true;

                        this.Get<Log>().Warning("The expected M8195A DAC Sampling Frequency is {0}. The value is clipped to {1}."
                            , this.PendingM8195SampleRate().To<SampleClock>()
                            , this.M8195DucModel.SampleRate.To<SampleClock>());

                        this.Get<Log>().Warning("The expected M8195A DAC Sample Frequency = {0} * OSR for AWG * Sample Rate Divider."
                            , this.pendingSampleRate.To<SampleClock>());
                    }
                }
            }
            else
            {
                if (previousWarning)
                {
                    this.Get<Log>().Info("The current M8195A DAC Sampling Frequency is {0}. "
                        , this.M8195DucModel.SampleRate.To<SampleClock>());
                }
            }

            // Remembered so that the next call can tell whether it follows a warning.
            previousWarning = currentWarning;
        }

        private static bool IsWaveformSampleRateChanged(Setting currentSetting)
        {
            bool result = false;
            // The owner is matched by its type name string rather than by its type.
            if (currentSetting.Owner.GetType().Name == "WaveformModel")
            {
                if (currentSetting.Name == "SampleRate" || currentSetting.Name == "ResamplingRatio")
                {
                    result = true;
                }

                // A file-name change counts only when it names an existing file.
                if (currentSetting.Name == "FileName" && File.Exists(currentSetting.CommonValue.ToString()))
                {
                    result = true;
                }
            }

            return result;
        }

        public override Connection Build(Connection connection = null)
        {
            if (connection == null)
            {
                connection = new Connection();
            }

            // The service is built from the model's current resource; callers fetch it by type
            // with connection.Get<M8195Duc>().
            connection.AddService(typeof(M8195Duc), new M8195Duc(this.M8195DucModel.CurrentResource));
            return connection;
        }

        public override bool Connect(Connection connection = null)
        {
            this.M8195DucModel.Connect(connection == null ? null : connection.Get<M8195Duc>());

            HardwareResource hr = this.M8195DucModel.Driver.HardwareResource;
            if (this.IsConnected)
            {
                hr.CheckAny("001,002,004", true);

                string minimumFirmwareRevision = "3.0.10.0";
                // The revision is read on a clone of the driver that is disposed afterwards; an
                // older revision aborts the connect with an exception.
                using (M8195Duc instrument = this.M8195DucModel.Driver.Clone() as M8195Duc)
                {
                    string revision = instrument.GetFirmwareRevision();
                    int compareVersion = StaticMethods.CompareVersion(revision, minimumFirmwareRevision, false);
                    if (compareVersion < 0)
                    {
                        throw new InvalidInstrumentException(string.Format("The minimum required firmware version is {0}.", minimumFirmwareRevision));
                    }
                }
            }
            else
            {
                // Hardware data is cleared whenever the connect leaves the model disconnected.
                hr.ClearData();
            }

            return this.IsConnected;
        }

        public override void Disconnect(Connection connection = null)
        {
            if (connection != null)
            {
                M8195Duc m8195Duc = connection.Get<M8195Duc>();
                if (m8195Duc != null)
                {
                    m8195Duc.Close();
                }
            }

            // The model is marked disconnected even when no connection or service was passed.
            this.M8195DucModel.IsConnected = false;
            this.M8195DucModel.Driver.HardwareResource.ClearData();
        }

        public override void Prepare(Connection connection)
        {
        }

        public override IEnumerable<InstrumentModel> SubModels()
        {
            return new InstrumentModel[] { this.M8195DucModel };
        }

        public override IQDownloader CreateDownloader()
        {
            // The downloader receives this model and reads its DUC settings from it.
            return new M8195Downloader(this.Get<ExportServiceBase>(), this);
        }

        public override bool Download(Complex[] iqWaveform, string instrumentFileName)
        {
            using (this.BeginEdit(System.Reflection.MethodInfo.GetCurrentMethod(), iqWaveform, instrumentFileName))
            {
                using (Connection connection = this.Build())
                {
                    M8195Duc instrument = connection.Get<M8195Duc>();

                    SmallWaveform64 waveform = new SmallWaveform64(iqWaveform);
                    // Sets marker bit 0 high on the first 100 samples before the download.
                    MarkerBit bit = waveform.MarkerBits[0];
                    for (int i = 0; i < 100; i++)
                    {
                        bit[i] = 1;
                    }
                    // The waveform is tagged with the baseband clock from SampleClock.
                    waveform.SampleRate = this.SampleClock;
                    waveform.UpdateExportService(this.Get<ExportServiceBase>());

                    IQDownloader downloader = this.CreateDownloader();
                    downloader.Waveform = waveform;
                    downloader.Waveform.WaveformName = instrumentFileName;
                    downloader.Run(connection);

                    // Model settings are written to the instrument again after the download has
                    // run.
                    instrument.UpdateModelToInstrument(this.M8195DucModel);

                    int state = instrument.Query("STATus:OPER:RUN:CONDition?").ToInt32();
                    // Reports success when bit 0 of the operation run condition is set.
                    return (state & 1) == 1;
                }
            }
        }

        public override bool Download(string pcFileName, string instrumentFileName)
        {
            using (this.BeginEdit(System.Reflection.MethodInfo.GetCurrentMethod(), pcFileName, instrumentFileName))
            {
                WaveformReader reader = this.Get<WaveformReader>();
                if (reader == null)
                {
                    // Without a registered reader, no file can be read, so the call returns false
                    // before connecting.
                    return false;
                }

                using (Connection connection = this.Build())
                {
                    M8195Duc instrument = connection.Get<M8195Duc>();

                    // The file name goes into the first string property declared on the reader's
                    // concrete type, found by reflection.
                    var fileNameProperty = reader.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly).FirstOrDefault(x => x.PropertyType == typeof(string));
                    fileNameProperty.SetValue(reader, pcFileName, null);
                    reader.Run();

                    SmallWaveform64 waveform = reader.Output;
                    MarkerBit bit = waveform.MarkerBits[0];
                    for (int i = 0; i < 100; i++)
                    {
                        bit[i] = 1;
                    }
                    waveform.UpdateExportService(this.Get<ExportServiceBase>());

                    IQDownloader downloader = this.CreateDownloader();
                    downloader.Waveform = waveform;
                    downloader.Waveform.WaveformName = instrumentFileName;
                    downloader.Run(connection);

                    instrument.UpdateModelToInstrument(this.M8195DucModel);

                    int state = instrument.Query("STATus:OPER:RUN:CONDition?").ToInt32();
                    return (state & 1) == 1;
                }
            }
        }

        public override bool Play(Connection connection, double rms)
        {
            return false;
        }

        // Waveform
        public override void SelectWaveform(Connection connection, string waveformName)
        {
        }

        // Update
        public override void UpdateModelToInstrument(Connection connection)
        {
            M8195Duc connectionService = connection.Get<M8195Duc>();
            // Without an M8195Duc service on the connection, nothing is sent.
            if (connectionService == null)
            {
                return;
            }

            connectionService.UpdateModelToInstrument(this.M8195DucModel);
        }

        public override void UpdateInstrumentToModel(Connection connection)
        {
            M8195Duc connectionService = connection.Get<M8195Duc>();
            if (connectionService == null)
            {
                return;
            }

            connectionService.UpdateInstrumentToModel(this.M8195DucModel);
        }

        public override string GetExtOptions()
        {
            // The first sub-model is M8195DucModel, so this is its driver; the driver is connected
            // first if its resource is not.
            Instrument awg = this.SubModels().ToArray()[0].Driver;

            if (!awg.HardwareResource.Connected)
            {
                awg.HardwareResource.UpdateConnection(awg);
            }

            string extOptions = awg.HardwareResource.ExtOptions;
            return extOptions;
        }

        public override string CheckError(CaptureModel capture)
        {
            // Exact comparison: any difference between the AWG carrier and the analyzer frequency
            // returns the warning text, and equal values return an empty string.
            if (this.Frequency != capture.Frequency)
            {
                return PlaybackModel.ErrorLevel.Warning.ToString() + "! Carrier frequency of AWG output is different from frquency of signal analyzer, which will cause DPD failure!";
            }
            return string.Empty;
        }
    }
}
