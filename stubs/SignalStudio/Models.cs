// Stand-in for the Signal Studio host framework: its model layer, playback base classes and host services,
// written from their callers in src/ (the host is not available here).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using SignalStudio.Hardware.Capture;

namespace SignalStudio
{
    public abstract class ModelBase
    {
        // Runs after the derived class's field initializers: each setting field gets this model as its owner.
        protected ModelBase()
        {
            foreach (FieldInfo field in this.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                Setting setting = field.GetValue(this) as Setting;
                if (setting != null)
                {
                    setting.Owner = this;
                }
            }
        }

        // The services the host registers for its models (Log, ExportServiceBase, WaveformReader).
        public static Connection Services { get; } = new Connection();

        public static Setting<TValue> CreateModelSetting<TModel, TValue>(Expression<Func<TModel, TValue>> member)
        {
            return new Setting<TValue>(((MemberExpression)member.Body).Member.Name);
        }

        // The host records the edit for undo; here the scope only has to be disposable.
        public IDisposable BeginEdit(MethodBase method, params object[] arguments)
        {
            return new Connection();
        }

        public T Get<T>() where T : class
        {
            return Services.Get<T>();
        }

        public virtual void Couple(Setting currentSetting)
        {
        }
    }

    public abstract class InstrumentModel : ModelBase
    {
        private string address = string.Empty;

        public Setting<string> IdentitySetting { get; } = new Setting<string>("Identity");

        public abstract IEnumerable<string> SupportedInstruments { get; }

        public Instrument Driver { get; set; }

        // The VISA address; the driver follows it.
        public string Address
        {
            get
            {
                return this.address;
            }

            set
            {
                this.address = value;
                if (this.Driver != null)
                {
                    this.Driver.Address = value;
                }
            }
        }

        public HardwareResource CurrentResource
        {
            get { return this.Driver.HardwareResource; }
        }

        public bool IsConnected { get; set; }

        public abstract void Connect(Instrument instrument = null);

        public override void Couple(Setting currentSetting)
        {
            this.Driver.Couple(this, currentSetting);
        }

        protected void DoConnect(Instrument instrument)
        {
            try
            {
                instrument.HardwareResource.UpdateConnection(instrument);
                this.IsConnected = this.Driver.IsMatch(this, instrument);
            }
            catch (IOException)
            {
                this.IsConnected = false;
            }
        }
    }

    public enum AxieAwgReferenceSource
    {
        External,
        Internal,
        Axie,
    }

    public class ExportServiceBase
    {
    }

    // The host's message pane: here, the writer the host gives.
    public class Log
    {
        private readonly TextWriter writer;

        public Log(TextWriter writer)
        {
            this.writer = writer;
        }

        public void Warning(string format, params object[] args)
        {
            this.writer.WriteLine("Warning: " + format, args);
        }

        public void Info(string format, params object[] args)
        {
            this.writer.WriteLine("Info: " + format, args);
        }
    }

    public class InvalidInstrumentException : Exception
    {
        public InvalidInstrumentException(string message)
            : base(message)
        {
        }
    }

    public static class StaticMethods
    {
        // Compares dotted numeric versions part by part ("3.0.9.0" < "3.0.10.0"); a part that is not a number
        // throws when strict, else counts as 0.
        public static int CompareVersion(string version1, string version2, bool strict)
        {
            int[] a = version1.Split('.').Select(p => strict ? int.Parse(p) : p.ToInt32()).ToArray();
            int[] b = version2.Split('.').Select(p => strict ? int.Parse(p) : p.ToInt32()).ToArray();
            for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
            {
                int compare = (i < a.Length ? a[i] : 0).CompareTo(i < b.Length ? b[i] : 0);
                if (compare != 0)
                {
                    return compare;
                }
            }

            return 0;
        }
    }
}

namespace SignalStudio.Hardware.Capture
{
    public class CaptureModel
    {
        public double Frequency { get; set; }
    }
}

namespace SignalStudio.Hardware.Playback
{
    public abstract class PlaybackModel : ModelBase
    {
        public enum ErrorLevel
        {
            Warning,
        }

        public string Name { get; set; }

        public string DisplayName { get; set; }

        public int Sequence { get; set; }

        public bool Selected { get; set; }

        public bool MirrorSpectrumEnabled { get; set; }

        public abstract double Frequency { get; set; }

        public abstract double Amplitude { get; set; }

        public abstract double Voltage { get; set; }

        public abstract double SampleClock { get; set; }

        public abstract bool RFOutputEnabled { get; set; }

        public abstract Instrument Driver { get; set; }

        public abstract bool IsConnected { get; }

        public abstract bool IsScpi { get; }

        public abstract DoubleSetting GetFrequencySetting();

        public abstract bool CanSupportAmplitude();

        public abstract bool CanSupportVoltage();

        public abstract bool CanSupportPowerSweep();

        public abstract bool CanSupportPowerServo();

        public abstract bool CanSupportBurstShapeMasking();

        public abstract object CreateViewModel();

        public abstract void UpdateSampleRate(double sampleRate);

        public abstract Connection Build(Connection connection = null);

        public abstract bool Connect(Connection connection = null);

        public abstract void Disconnect(Connection connection = null);

        public abstract void Prepare(Connection connection);

        public abstract IEnumerable<InstrumentModel> SubModels();

        public abstract IQDownloader CreateDownloader();

        public abstract bool Download(Complex[] iqWaveform, string instrumentFileName);

        public abstract bool Download(string pcFileName, string instrumentFileName);

        public abstract bool Play(Connection connection, double rms);

        public abstract void SelectWaveform(Connection connection, string waveformName);

        public abstract void UpdateModelToInstrument(Connection connection);

        public abstract void UpdateInstrumentToModel(Connection connection);

        public abstract string GetExtOptions();

        public abstract string CheckError(CaptureModel capture);
    }

    public class PlaybackViewModel
    {
        public PlaybackViewModel(PlaybackModel playbackModel)
        {
            this.PlaybackModel = playbackModel;
        }

        public PlaybackModel PlaybackModel { get; private set; }
    }

    public abstract class IQDownloader
    {
        protected IQDownloader(ExportServiceBase exportService)
        {
        }

        public bool MirrorSpectrumEnabled { get; set; }

        public SmallWaveform64 Waveform { get; set; }

        public abstract void Run(Connection connection = null);
    }
}
