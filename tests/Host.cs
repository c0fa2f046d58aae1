using System;
using System.IO;
using System.Linq;
using M8195A;
using M8195Duc.Example;
using SignalStudio;
using SignalStudio.Hardware.Playback;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace M8195Duc.Tests
{
    // The host's part, as the example does it: the plug-in composed with MEF, the host's services registered.
    internal static class Host
    {
        public static M8195PlaybackModel Playback(StringWriter log = null)
        {
            // ModelBase.Services is static and shared by every test. Parallel runs are switched
            // off for the assembly, so each playback built here gets the log it was passed.
            ModelBase.Services.AddService(typeof(Log), new Log(log ?? new StringWriter()));
            ModelBase.Services.AddService(typeof(ExportServiceBase), new ExportServiceBase());
            ModelBase.Services.AddService(typeof(WaveformReader), new WaveformReader());
            // Exactly one playback named "M8195Duc" must be exported, or Single throws.
            return (M8195PlaybackModel)Program.Compose().GetExportedValues<PlaybackModel>().Single(p => p.Name == "M8195Duc");
        }
    }

    // A playback whose M8195A is the device stand-in, started on a free port.
    public abstract class DeviceTests : IDisposable
    {
        protected readonly Device device = new Device();
        protected readonly M8195PlaybackModel playback = Host.Playback();

        protected DeviceTests()
        {
            this.playback.M8195DucModel.Address = string.Format("TCPIP0::127.0.0.1::{0}::SOCKET", this.device.Start(0));
        }

        public void Dispose()
        {
            this.device.Stop();
        }
    }
}
