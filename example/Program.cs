// The host's part of Signal Studio, as short as it can be: loads the plug-in with MEF, registers the host's
// services and plays a waveform on the M8195A at the address given.
using System;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Reflection;
using SignalStudio;
using SignalStudio.Hardware.Playback;

namespace M8195Duc.Example
{
    public static class Program
    {
        // Usage: Example.exe <address, e.g. TCPIP0::127.0.0.1::5025::SOCKET> [I,Q text file]
        public static int Main(string[] args)
        {
            M8195PlaybackModel playback = (M8195PlaybackModel)Compose().GetExportedValues<PlaybackModel>().Single(p => p.Name == "M8195Duc");
            ModelBase.Services.AddService(typeof(Log), new Log(Console.Out));
            ModelBase.Services.AddService(typeof(ExportServiceBase), new ExportServiceBase());
            ModelBase.Services.AddService(typeof(WaveformReader), new WaveformReader());
            playback.Selected = true;

            M8195DucModel model = playback.M8195DucModel;
            model.Address = args[0];
            bool connected = playback.Connect();
            Console.WriteLine("Connected to {0}: {1}", model.Address, connected);
            if (!connected)
            {
                return 1;
            }

            playback.UpdateSampleRate(200e6);
            Console.WriteLine("Waveform 200 MSa/s: DAC {0}, OSR {1}, divider {2}", model.SampleRate.To<SampleClock>(), model.OversamplingRatio, model.SampleRateDivider);

            // A 10 MHz tone: 50 cycles in 1000 samples, so that it loops seamlessly.
            Complex[] tone = Enumerable.Range(0, 1000).Select(n => new Complex(Math.Cos(2 * Math.PI * 50 * n / 1000), Math.Sin(2 * Math.PI * 50 * n / 1000))).ToArray();
            bool played = args.Length > 1 ? playback.Download(args[1], "file") : playback.Download(tone, "tone");
            Console.WriteLine("Downloaded and playing at {0}: {1}", model.CarrierFrequency.To<Frequency>(), played);

            playback.Disconnect();
            return played ? 0 : 1;
        }

        // The plug-in's loadable types: its WPF view cannot load under Mono.
        public static CompositionContainer Compose()
        {
            Type[] types;
            try
            {
                types = typeof(M8195PlaybackModel).Assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types.Where(t => t != null).ToArray();
            }

            return new CompositionContainer(new TypeCatalog(types));
        }
    }
}
