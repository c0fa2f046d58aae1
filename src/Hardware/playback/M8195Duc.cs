/*
 * Controls an M8195A arbitrary waveform generator over SCPI. Each property sends a query to read a
 * value and a command to write it, and most of them act on output channel 1. The two Update
 * methods copy six values between this driver and an M8195DucModel, in a fixed order. IsMatch lets
 * the shared instrument code choose this driver for a connected resource, and GetExternalOptions
 * reads the instrument's extended license list.
 */
using SignalStudio.Visa;

namespace SignalStudio
{
    [System.ComponentModel.Composition.PartCreationPolicy(System.ComponentModel.Composition.CreationPolicy.NonShared)]
    [System.Reflection.Obfuscation(Exclude = true)]
    [System.ComponentModel.Composition.Export(typeof(Instrument))]
    public class M8195Duc : Instrument
    {

        /// <summary>
        /// Chains to the address constructor with an empty address, so this constructor also gets
        /// the 10 s timeout.
        /// </summary>
        public M8195Duc()
            : this(string.Empty) {
        }

        public M8195Duc(string address)
            : base(address) {
            // Each constructor that takes a connection sets a 10 000 ms I/O timeout.
            TimeoutInMS = 10000;
        }

        public M8195Duc(HardwareResource resource)
            : base(resource) {
            TimeoutInMS = 10000;
        }

        public M8195Duc(int gpibBoardNumber, int gpibAddress)
            : base(gpibBoardNumber, gpibAddress) {
            TimeoutInMS = 10000;
        }

        public M8195Duc(InstrumentIOSession session)
            : base(session) {
            TimeoutInMS = 10000;
        }

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        public double SampleRate
        {
            get { return QueryNumber("FREQuency:RASTer?"); }
            set { SendNumber("FREQuency:RASTer ", value); }
        }


        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        public int SampleRateDivider
        {
            // :INST:MEM:EXT:RDIV?
            get
            {
                // The reply is expected in the form DIVn. A four-character reply such as "DIV4"
                // yields 4, parsed from its last character, and any other reply is reported as
                // divider 1.
                var divStr = Query(":INST:MEM:EXT:RDIV?");
                if (divStr.Length == 4)
                {
                    return int.Parse(divStr.Substring(3));
                }
                else
                {
                    return 1;
                }
            }
            // :INST:MEM:EXT:RDIV DIV1
            set
            {
                // Only 1, 2 and 4 are sent; any other value is ignored without an error.
                if (value == 1 || value == 2 || value == 4)
                {
                    // A run condition above zero means playback is running. It is aborted before
                    // the divider changes and restarted with :INIT:IMM afterwards, so a stopped
                    // instrument stays stopped.
                    int cond = Query(":STATus:OPERation:RUN:CONDition?").ToInt32(0);
                    if (cond > 0)
                    {
                        Send(":ABOR");
                    }
                    Send($":INST:MEM:EXT:RDIV DIV{value}");
                    if (cond > 0)
                    {
                        Send(":INIT:IMM");
                    }
                }
            }
        }


        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        public AxieAwgReferenceSource ReferenceSource
        {
            get {
                var source = Query(":SOUR:ROSC:SOUR?");
                // The reply is matched by its prefix. A reply that starts with none of EXT, INT or
                // AXI is reported as External.
                if (source.StartsWith("EXT"))
                { 
                    return AxieAwgReferenceSource.External;
                }
                else if (source.StartsWith("INT"))
                {
                    return AxieAwgReferenceSource.Internal;
                }
                else if (source.StartsWith("AXI"))
                {
                    return AxieAwgReferenceSource.Axie;
                }
                else
                {
                    return AxieAwgReferenceSource.External;
                }
            }
            set {
                if (value == AxieAwgReferenceSource.Axie)
                {
                    // Each branch sends one compound command that sets range RANG1, the reference
                    // source and SCLK2 as the reference output. A value outside the three cases
                    // sends nothing.
                    Send(":SOUR:ROSC:RANG RANG1;:SOUR:ROSC:SOUR AXI;:OUTP:ROSC:SOUR SCLK2");
                }
                else if (value == AxieAwgReferenceSource.External)
                {
                    Send(":SOUR:ROSC:RANG RANG1;:SOUR:ROSC:SOUR EXT;:OUTP:ROSC:SOUR SCLK2");
                    // Only the External branch also sets the expected external reference
                    // frequency, here to 10 MHz.
                    Send(":SOUR:ROSC:FREQ 10000000");
                }
                else if (value == AxieAwgReferenceSource.Internal)
                {
                    Send(":SOUR:ROSC:RANG RANG1;:SOUR:ROSC:SOUR INT;:OUTP:ROSC:SOUR SCLK2");
                }
            }
        }

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        public double FirScale
        {
            get { return QueryNumber(":OUTP1:FILT:QRAT:SCAL?"); }
            set { SendNumber(":OUTP1:FILT:QRAT:SCAL", value); }
        }




        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        public double Voltage
        {
            get { return QueryNumber("VOLT1?"); }
            set { SendNumber(":VOLT1", value); }
        }

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        public bool OutputState
        {
            // Only the exact reply "1" counts as on, so a reply with trailing whitespace would
            // read as off.
            get { return Query("OUTP1?") == "1"; }
            set { Send(":OUTP1 " + (value ? "1" : "0")); }
        }

        /// <summary>
        /// Matches only when the model is an M8195DucModel whose supported list contains M8195A and
        /// the connected resource reports model number M8195A.
        /// </summary>
        public override bool IsMatch(InstrumentModel model, Instrument scpi) {
            var m = model as M8195DucModel;
            if (m == null)
            {
                return false;
            }

            if (model.SupportedInstruments.Contains("M8195A")
                && scpi.HardwareResource.ModelNumber == "M8195A")
            {
                return true;
            }
    
            return false;
        }

        public override string GetExternalOptions() {
            var extOpts = string.Empty;
            var model = GetModel();
            if (model.StartsWith("M8195", System.StringComparison.Ordinal))
            {
                // The license list comes back quoted. Quotes at both ends and every space are
                // removed, and a model not starting with M8195 yields an empty string.
                extOpts = Query(":SYSTem:LICense:EXTended:LIST?").Trim('"')
                    .Replace(" ", "");
            }
            return extOpts;
        }

        public override void Couple(InstrumentModel model, Setting currentSetting) {
            base.Couple(model, currentSetting);

            var m = model as M8195DucModel;
            if (m == null)
            {
                return;
            }
        }

        /// <summary>
        /// Pushes model values to the hardware. Carrier frequency, oversampling ratio and reference
        /// frequency are not sent here, and a model of any other type is ignored.
        /// </summary>
        public override void UpdateModelToInstrument(InstrumentModel model) {
            var m = model as M8195DucModel;
            if (m == null)
            {
                return;
            }

            SampleRate = m.SampleRate;
            SampleRateDivider = m.SampleRateDivider;
            ReferenceSource = m.ReferenceSource;
            FirScale = m.FirScale;
            Voltage = m.Voltage;
            OutputState = m.OutputState;
        }

        /// <summary>
        /// Reads the same six values back into the model, one query each.
        /// </summary>
        public override void UpdateInstrumentToModel(InstrumentModel model) {
            var m = model as M8195DucModel;
            if (m == null)
            {
                return;
            }

            m.SampleRate = SampleRate;
            m.SampleRateDivider = SampleRateDivider;
            m.ReferenceSource = ReferenceSource;
            m.FirScale = FirScale;
            m.Voltage = Voltage;
            m.OutputState = OutputState;
        }
    }
}
