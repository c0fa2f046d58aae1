/*
 * Holds the editable settings of an M8195A playback instrument and exposes each one as a typed
 * property backed by its setting object. The constructor gives the model an M8195Duc driver, and
 * M8195Duc.UpdateModelToInstrument and UpdateInstrumentToModel copy values to and from these
 * properties. Connect opens either a temporary driver on the current resource or an instrument the
 * caller supplies, and hands it to DoConnect.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Windows;

namespace SignalStudio
{
    [System.Reflection.Obfuscation(Exclude = true)]
    public class M8195DucModel : InstrumentModel
    {
        /// <summary>
        /// Text places each setting in the Basic or Advanced category, and DisplayIndex orders the
        /// settings.
        /// </summary>
        protected const string catBasic = "2. Basic";
        protected const string catAdvanced = "3. Advanced";

        public override IEnumerable<string> SupportedInstruments
        {
            get { return new[] { "M8195A" }; }
        }


        #region Settings
        // --- Basic
        public DoubleSetting CarrierFrequencySetting = 
            (new DoubleSetting("CarrierFrequency")).Text("Carrier Frequency", catBasic).DisplayIndex(10)
                .Init(1e9, 0, 65e9, 1).Converter(new Frequency());

        /// <summary>
        /// The voltage range is 0.075 to 1.0 with 0.5 as the start value. The driver sends it to
        /// the hardware through :VOLT1.
        /// </summary>
        public DoubleSetting VoltageSetting =
            (new DoubleSetting("Voltage")).Text("Voltage", catBasic).DisplayIndex(20)
                .Init(0.5, 0.075, 1.0).Converter(new Voltage());

        public BoolSetting OutputStateSetting = (new BoolSetting("OutputState")).Text("Output State", catBasic).DisplayIndex(30)
            .Init(true);

        // --- Advanced
        public Int32Setting OversamplingRatioSetting = (new Int32Setting("OversamplingRatio"))
            .Init(100, 1, 5000).Text("OSR for AWG", catAdvanced).DisplayIndex(50);

        /// <summary>
        /// ValidValues limits the divider to 1, 2 or 4, the same set the driver's setter accepts.
        /// The driver drops any other value.
        /// </summary>
        public Int32Setting SampleRateDividerSetting = (new Int32Setting("SampleRateDivider"))
            .Text("Sample Rate Divider", catAdvanced).DisplayIndex(60).ValidValues(new[] { 1, 2, 4 }).Init(1, 1, 4);

        /// <summary>
        /// The DAC rate is limited to 53.76–65 GHz and starts at 64 GHz.
        /// </summary>
        public DoubleSetting SampleRateSetting = (new DoubleSetting("SampleRate"))
            .Text("DAC Sample Frequency", catAdvanced).DisplayIndex(70).Converter(new Frequency<Digit.D0>())
            .Init(64.0e9, 53.76e9, 65.0e9);

        public DoubleSetting FirScaleSetting = (new DoubleSetting("FirScale"))
            .Text("FIR Scale", catAdvanced).DisplayIndex(80).Init(0.6, 0.1, 1.0);

        public EnumSetting<AxieAwgReferenceSource> ReferenceSourceSetting = (new EnumSetting<AxieAwgReferenceSource>("ReferenceSource"))
            .Text("Reference Source", catAdvanced).DisplayIndex(90).Init(AxieAwgReferenceSource.External);

        /// <summary>
        /// This setting is hidden and read-only. Its text comes from ReferenceFrequencyConverter,
        /// which depends on ReferenceSource.
        /// </summary>
        public DoubleSetting ReferenceFrequencySetting = (new DoubleSetting("ReferenceFrequency"))
            .Text("Reference Frequency", catAdvanced).DisplayIndex(100).Converter(new ReferenceFrequencyConverter())
            .Init(10e6, 10e6, 300e6)
            .Visible(false)
            .ReadOnly(true);
        #endregion

        #region Properties
        public double CarrierFrequency
        {
            get { return CarrierFrequencySetting.Value; }
            set { CarrierFrequencySetting.Value = value; }
        }

        public double Voltage
        {
            get { return VoltageSetting.Value; }
            set { VoltageSetting.Value = value; }
        }

        public bool OutputState
        {
            get { return OutputStateSetting.Value; }
            set { OutputStateSetting.Value = value; }
        }

        public int OversamplingRatio
        {
            get { return OversamplingRatioSetting.Value; }
            set { OversamplingRatioSetting.Value = value; }
        }

        public int SampleRateDivider
        {
            get { return SampleRateDividerSetting.Value; }
            set { SampleRateDividerSetting.Value = value; }
        }

        public double SampleRate
        {
            get { return SampleRateSetting.Value; }
            set { SampleRateSetting.Value = value; }
        }

        public double FirScale
        {
            get { return FirScaleSetting.Value; }
            set { FirScaleSetting.Value = value; }
        }

        public AxieAwgReferenceSource ReferenceSource
        {
            get { return ReferenceSourceSetting.Value; }
            set { ReferenceSourceSetting.Value = value; }
        }

        public double ReferenceFrequency
        {
            get { return ReferenceFrequencySetting.Value; }
            set { ReferenceFrequencySetting.Value = value; }
        }
        #endregion

        /// <summary>
        /// Sets the identity string and creates the driver. The driver copies the model's Address
        /// at the time of construction.
        /// </summary>
        public M8195DucModel() {

            // Identity
            IdentitySetting.Init("Keysight, M8195A");

            // Driver
            Driver = new M8195Duc();
            Driver.Address = Address;
        }


        #region Methods
        /// <summary>
        /// With no instrument, a new M8195Duc is built on CurrentResource, and the inner using
        /// disposes it once DoConnect returns. An instrument supplied by the caller is used as it
        /// is and is not disposed here. Both paths run inside a BeginEdit scope that is given this
        /// method and its argument; on the first path that argument is null.
        /// </summary>
        public override void Connect(Instrument instrument = null) {
            if (instrument == null)
            {
                using (BeginEdit(System.Reflection.MethodBase.GetCurrentMethod(),
                    new object[] { instrument }))
                {
                    using (instrument = new M8195Duc(CurrentResource))
                    {
                        DoConnect(instrument);
                    }
                }
            }
            else
            {
                using (BeginEdit(System.Reflection.MethodBase.GetCurrentMethod(),
                    new object[] { instrument }))
                {
                    DoConnect(instrument);
                }
            }
        }
        #endregion

        /// <summary>
        /// Formats the reference frequency for display. For an Axie or Internal source it always
        /// shows "100 MHz", whatever value is stored. For External it uses the base formatting, so
        /// 10e6 is shown as the inherited converter formats it.
        /// </summary>
        private class ReferenceFrequencyConverter : Frequency<Digit.D0>
        {
            public override object ConvertTo(System.ComponentModel.ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType) {
                var m = context.Model<M8195DucModel>();
                if (m != null)
                {
                    if (m.ReferenceSource == AxieAwgReferenceSource.Axie ||
                        m.ReferenceSource == AxieAwgReferenceSource.Internal )
                    {
                        return "100 MHz";
                    }
                }
                return base.ConvertTo(context, culture, value, destinationType);
            }

            /// <summary>
            /// Returning false prevents typed text from being converted back into a value, which
            /// matches the read-only setting.
            /// </summary>
            public override bool CanConvertFrom(System.ComponentModel.ITypeDescriptorContext context, Type sourceType) {
                return false;
            }
        }
    }
}
