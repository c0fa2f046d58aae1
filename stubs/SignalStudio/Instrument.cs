// Stand-in for the Signal Studio host framework: its instrument layer, written from its callers in src/
// (the host is not available here). There is no VISA library: SCPI goes over a TCP socket.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using SignalStudio.Visa;

namespace SignalStudio.Visa
{
    // The session to one address, TCPIP<n>::<host>::<port>::SOCKET; it connects when made.
    public class InstrumentIOSession : IDisposable
    {
        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private readonly StreamReader reader;

        public InstrumentIOSession(string address, int timeoutInMS)
        {
            Match match = Regex.Match(address ?? string.Empty, @"^TCPIP\d*::([^:]+)::(\d+)::SOCKET$", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                throw new NotSupportedException(string.Format("'{0}' cannot be opened: without a VISA library only TCPIP<n>::<host>::<port>::SOCKET addresses are served.", address));
            }

            this.Address = address;
            this.client = new TcpClient();
            try
            {
                this.client.Connect(match.Groups[1].Value, int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture));
            }
            catch (SocketException e)
            {
                this.client.Close();
                throw new IOException(string.Format("No instrument answers at {0}: {1}", address, e.Message), e);
            }

            this.client.ReceiveTimeout = timeoutInMS;
            this.stream = this.client.GetStream();
            this.reader = new StreamReader(this.stream, Encoding.ASCII);
        }

        public string Address { get; private set; }

        public void Write(byte[] data, int offset, int count)
        {
            this.stream.Write(data, offset, count);
        }

        public void WriteLine(string text)
        {
            byte[] data = Encoding.ASCII.GetBytes(text + "\n");
            this.Write(data, 0, data.Length);
        }

        public string ReadLine()
        {
            string line = this.reader.ReadLine();
            if (line == null)
            {
                throw new IOException("The instrument at " + this.Address + " closed the connection.");
            }

            return line.Trim();
        }

        public void Dispose()
        {
            this.client.Close();
        }
    }
}

namespace SignalStudio
{
    public class Instrument : IDisposable
    {
        private InstrumentIOSession session;

        public Instrument(string address)
            : this(new HardwareResource { Address = address })
        {
        }

        public Instrument(HardwareResource resource)
        {
            this.HardwareResource = resource;
            this.TimeoutInMS = 2000;
        }

        /// <summary>
        /// The session here opens only socket addresses, so an instrument made this way fails on
        /// its first command. VISA itself opens GPIB addresses.
        /// </summary>
        public Instrument(int gpibBoardNumber, int gpibAddress)
            : this(string.Format("GPIB{0}::{1}::INSTR", gpibBoardNumber, gpibAddress))
        {
        }

        public Instrument(InstrumentIOSession session)
            : this(session.Address)
        {
            this.session = session;
        }

        public string Address
        {
            get
            {
                return this.HardwareResource.Address;
            }

            set
            {
                this.Close();
                this.HardwareResource.Address = value;
            }
        }

        public int TimeoutInMS { get; set; }

        public HardwareResource HardwareResource { get; private set; }

        private InstrumentIOSession Session
        {
            get { return this.session ?? (this.session = new InstrumentIOSession(this.Address, this.TimeoutInMS)); }
        }

        public void Send(string command)
        {
            this.Session.WriteLine(command);
        }

        public string Query(string command)
        {
            this.Send(command);
            return this.Session.ReadLine();
        }

        public double QueryNumber(string command)
        {
            return double.Parse(this.Query(command), CultureInfo.InvariantCulture);
        }

        public void SendNumber(string command, double value)
        {
            this.Send(command.TrimEnd() + " " + value.ToString("R", CultureInfo.InvariantCulture));
        }

        // The header, then an IEEE 488.2 definite-length block #<digits><length><bytes>, chunk bytes at a time.
        public void SendBlock(string header, byte[] data, int chunk)
        {
            string length = data.Length.ToString(CultureInfo.InvariantCulture);
            byte[] prefix = Encoding.ASCII.GetBytes(header + "#" + length.Length + length);
            this.Session.Write(prefix, 0, prefix.Length);
            for (int offset = 0; offset < data.Length; offset += chunk)
            {
                this.Session.Write(data, offset, Math.Min(chunk, data.Length - offset));
            }

            this.Session.WriteLine(string.Empty);
        }

        public virtual bool IsMatch(InstrumentModel model, Instrument scpi)
        {
            return false;
        }

        public virtual string GetExternalOptions()
        {
            return string.Empty;
        }

        public virtual void Couple(InstrumentModel model, Setting currentSetting)
        {
        }

        public virtual void UpdateModelToInstrument(InstrumentModel model)
        {
        }

        public virtual void UpdateInstrumentToModel(InstrumentModel model)
        {
        }

        public string GetModel()
        {
            return this.Identity(1);
        }

        public string GetFirmwareRevision()
        {
            return this.Identity(3);
        }

        public Instrument Clone()
        {
            return (Instrument)Activator.CreateInstance(this.GetType(), this.HardwareResource);
        }

        // A named feature needs its licence among the instrument's extended options; plain IQ needs none.
        public void CheckInstalledLicensesReadyorNot(string feature)
        {
            if (!string.IsNullOrEmpty(feature) && !this.HardwareResource.ExtOptions.Split(',').Contains(feature))
            {
                throw new InvalidInstrumentException(string.Format("The license for {0} is not installed on the instrument.", feature));
            }
        }

        public void Close()
        {
            if (this.session != null)
            {
                this.session.Dispose();
                this.session = null;
            }
        }

        public void Dispose()
        {
            this.Close();
        }

        private string Identity(int field)
        {
            string[] fields = this.Query("*IDN?").Split(',');
            return fields.Length > field ? fields[field].Trim() : string.Empty;
        }
    }

    public class HardwareResource
    {
        private string options = string.Empty;

        public string Address { get; set; }

        public string ModelNumber { get; private set; } = string.Empty;

        public bool Connected { get; private set; }

        public string ExtOptions { get; private set; } = string.Empty;

        public void UpdateConnection(Instrument instrument)
        {
            this.ModelNumber = instrument.GetModel();
            this.options = instrument.Query("*OPT?").Trim('"').Replace(" ", string.Empty);
            this.ExtOptions = instrument.GetExternalOptions();
            this.Connected = true;
        }

        // Whether any of the comma-separated options is installed; with throwIfNone, none of them throws.
        public bool CheckAny(string options, bool throwIfNone)
        {
            bool any = options.Split(',').Intersect(this.options.Split(',')).Any();
            if (!any && throwIfNone)
            {
                throw new InvalidInstrumentException(string.Format("The instrument needs one of the options {0}.", options));
            }

            return any;
        }

        public void ClearData()
        {
            this.ModelNumber = string.Empty;
            this.options = string.Empty;
            this.ExtOptions = string.Empty;
            this.Connected = false;
        }
    }

    // The services of one use of the instruments; disposing it disposes them.
    public class Connection : IDisposable
    {
        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        public void AddService(Type serviceType, object service)
        {
            this.services[serviceType] = service;
        }

        public T Get<T>() where T : class
        {
            object service;
            return this.services.TryGetValue(typeof(T), out service) ? service as T : null;
        }

        public void Dispose()
        {
            foreach (IDisposable service in this.services.Values.OfType<IDisposable>())
            {
                service.Dispose();
            }
        }
    }
}
