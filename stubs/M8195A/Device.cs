// Stand-in for a Keysight M8195A AWG (there is none here): serves the SCPI commands that the plug-in sends
// on 127.0.0.1, a thread a client, one shared state, and prints each command it receives.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace M8195A
{
    public class Device
    {
        private readonly object sync = new object();
        private TcpListener listener;

        public string Model { get; set; } = "M8195A";

        public string Firmware { get; set; } = "3.0.10.0";

        public string Options { get; set; } = "004";

        // Each setting by its short header, as last sent.
        public Dictionary<string, string> Settings { get; } = new Dictionary<string, string>
        {
            { "FREQ:RAST", "64000000000" }, { "INST:MEM:EXT:RDIV", "DIV1" }, { "INST:DACM", "SING" },
            { "SOUR:ROSC:SOUR", "EXT" }, { "SOUR:ROSC:RANG", "RANG1" }, { "SOUR:ROSC:FREQ", "10000000" },
            { "OUTP:ROSC:SOUR", "SCLK1" }, { "OUTP:FILT:QRAT:SCAL", "1" }, { "VOLT", "0.5" },
            { "OUTP", "0" }, { "OUTP3", "0" }, { "OUTP4", "0" },
            { "FUNC:MODE", "ARB" }, { "TRAC:SEL", "1" }, { "TRAC:MMOD", "INT" },
        };

        // Trace 1: two bytes a sample, the DAC value then the marker; null while it is not defined.
        public byte[] Trace { get; set; }

        public bool Running { get; set; }

        public List<string> Received { get; } = new List<string>();

        public Queue<string> Errors { get; } = new Queue<string>();

        public static void Main(string[] args)
        {
            int port = new Device().Start(int.Parse(args[0], CultureInfo.InvariantCulture));
            Console.WriteLine("M8195A stand-in listening on 127.0.0.1:" + port);
            Thread.Sleep(Timeout.Infinite);
        }

        // Listens on the port (0: a free one) and returns it.
        public int Start(int port)
        {
            this.listener = new TcpListener(IPAddress.Loopback, port);
            this.listener.Start();
            new Thread(this.Accept) { IsBackground = true }.Start();
            return ((IPEndPoint)this.listener.LocalEndpoint).Port;
        }

        public void Stop()
        {
            this.listener.Stop();
        }

        private static string ShortHeader(string header)
        {
            if (header.StartsWith("*", StringComparison.Ordinal))
            {
                return header.ToUpperInvariant();
            }

            // Long or short form, any case; a missing numeric suffix is 1.
            return string.Join(":", header.TrimStart(':').TrimEnd('?').Split(':').Select(node =>
            {
                Match match = Regex.Match(node.ToUpperInvariant(), @"^([A-Z]+)(\d*)$");
                string name = match.Groups[1].Value;
                if (name.Length > 4)
                {
                    // Any name longer than four letters is cut to its short form here, so a
                    // partial long form such as "FREQU" is read as FREQ; the SCPI standard accepts
                    // only the exact short or long form, and a real instrument reports an
                    // undefined header for anything in between.
                    name = name.Substring(0, "AEIOU".IndexOf(name[3]) >= 0 ? 3 : 4);
                }

                return name + (match.Groups[2].Value == "1" ? string.Empty : match.Groups[2].Value);
            })) + (header.EndsWith("?", StringComparison.Ordinal) ? "?" : string.Empty);
        }

        private static bool Accepts(string header, string value)
        {
            double number;
            switch (header)
            {
                case "FREQ:RAST":
                    return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number) && number >= 53.76e9 && number <= 65e9;
                case "INST:MEM:EXT:RDIV":
                    return Regex.IsMatch(value, "^DIV[124]$", RegexOptions.IgnoreCase);
                case "SOUR:ROSC:SOUR":
                    return Regex.IsMatch(value, "^(EXT|INT|AXI)$", RegexOptions.IgnoreCase);
                case "OUTP":
                case "OUTP3":
                case "OUTP4":
                    return value == "0" || value == "1";
                // Settings with no case here take any non-empty value without a range or keyword
                // check, whereas a real instrument checks each parameter and queues an error for
                // one it cannot take.
                default:
                    return value.Length > 0;
            }
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = this.listener.AcceptTcpClient();
                    new Thread(() => this.Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // Stopped.
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                Stream stream = new BufferedStream(client.GetStream());
                try
                {
                    byte[] block;
                    string message;
                    while ((message = ReadMessage(stream, out block)) != null)
                    {
                        string reply;
                        lock (this.sync)
                        {
                            reply = this.Execute(message, block);
                        }

                        if (reply.Length > 0)
                        {
                            byte[] data = Encoding.ASCII.GetBytes(reply + "\n");
                            stream.Write(data, 0, data.Length);
                            stream.Flush();
                        }
                    }
                }
                catch (IOException)
                {
                    // The client went away.
                }
            }
        }

        // One line, with an IEEE 488.2 definite-length block #<digits><length><bytes> taken out whole.
        private static string ReadMessage(Stream stream, out byte[] block)
        {
            StringBuilder text = new StringBuilder();
            block = null;
            int b;
            while ((b = stream.ReadByte()) != '\n')
            {
                if (b < 0)
                {
                    return null;
                }

                if (b == '#' && block == null)
                {
                    int digits = stream.ReadByte() - '0';
                    block = ReadBytes(stream, int.Parse(Encoding.ASCII.GetString(ReadBytes(stream, digits)), CultureInfo.InvariantCulture));
                }
                else
                {
                    text.Append((char)b);
                }
            }

            return text.ToString().Trim();
        }

        private static byte[] ReadBytes(Stream stream, int count)
        {
            byte[] data = new byte[count];
            for (int read = 0, n; read < count; read += n)
            {
                if ((n = stream.Read(data, read, count - read)) == 0)
                {
                    throw new IOException("The block ended early.");
                }
            }

            return data;
        }

        private string Execute(string message, byte[] block)
        {
            string shown = block == null ? message : string.Format("{0} <block of {1} bytes>", message, block.Length);
            Console.WriteLine(shown);
            this.Received.Add(shown);
            List<string> replies = new List<string>();
            foreach (string command in message.Split(';').Select(c => c.Trim()).Where(c => c.Length > 0))
            {
                int space = command.IndexOf(' ');
                string header = ShortHeader(space < 0 ? command : command.Substring(0, space));
                string value = space < 0 ? string.Empty : command.Substring(space + 1).Trim();
                string[] values = value.Split(',').Select(v => v.Trim()).ToArray();
                string reply = this.Execute(header, value, values, block);
                if (reply != null)
                {
                    replies.Add(reply);
                }
            }

            return string.Join(";", replies);
        }

        private string Execute(string header, string value, string[] values, byte[] block)
        {
            long number;
            switch (header)
            {
                case "*IDN?":
                    // The serial number is fixed in this stub, whereas a real instrument reports
                    // its own.
                    return string.Format("Keysight Technologies,{0},MY00000001,{1}", this.Model, this.Firmware);
                case "*OPT?":
                    return this.Options;
                case "SYST:LIC:EXT:LIST?":
                    return "\"\"";
                case "SYST:ERR?":
                    return this.Errors.Count > 0 ? this.Errors.Dequeue() : "0,\"No error\"";
                case "STAT:OPER:RUN:COND?":
                    return this.Running ? "1" : "0";
                case "ABOR":
                    this.Running = false;
                    return null;
                case "INIT:IMM":
                    this.Running = this.Trace != null || this.Refuse("-221,\"Settings conflict;trace 1 is not defined\"");
                    return null;
                case "TRAC:DEL:ALL":
                    this.Trace = null;
                    return null;
                case "TRAC:DEF:WONL":
                    if (values.Length == 2 && long.TryParse(values[1], out number) && number > 0 && number % 256 == 0)
                    {
                        this.Trace = new byte[number * 2];
                    }
                    else
                    {
                        this.Refuse("-222,\"Data out of range;the length must be a multiple of 256\"");
                    }

                    return null;
                case "TRAC:DATA":
                    if (this.Trace != null && block != null && block.Length % 2 == 0 && values.Length >= 2
                        && long.TryParse(values[1], out number) && number >= 0 && number * 2 + block.Length <= this.Trace.Length)
                    {
                        Array.Copy(block, 0, this.Trace, number * 2, block.Length);
                    }
                    else
                    {
                        this.Refuse("-222,\"Data out of range;the block does not fit trace 1\"");
                    }

                    return null;
            }

            string setting = header.TrimEnd('?');
            if (!this.Settings.ContainsKey(setting))
            {
                this.Refuse("-113,\"Undefined header\"");
                return null;
            }

            if (header.EndsWith("?", StringComparison.Ordinal))
            {
                return this.Settings[setting];
            }

            if (Accepts(setting, value))
            {
                // A later query gives back the value as it was sent, only upper-cased, whereas a
                // real instrument answers in its own form, with keywords in short form and numbers
                // in its own format.
                this.Settings[setting] = value.ToUpperInvariant();
            }
            else
            {
                this.Refuse("-222,\"Data out of range\"");
            }

            return null;
        }

        private bool Refuse(string error)
        {
            this.Errors.Enqueue(error);
            return false;
        }
    }
}
