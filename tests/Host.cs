using System;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Reflection;
using SignalStudio;
using SignalStudio.Hardware.Playback;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace M8195Duc.Tests
{
    // The host's part: composes the plug-in with MEF and registers its services.
    internal static class Host
    {
        public static CompositionContainer Compose()
        {
            // Only the loadable types: the WPF view cannot load under Mono.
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

        public static M8195PlaybackModel Playback(StringWriter log = null)
        {
            ModelBase.Services.AddService(typeof(Log), new Log(log ?? new StringWriter()));
            ModelBase.Services.AddService(typeof(ExportServiceBase), new ExportServiceBase());
            ModelBase.Services.AddService(typeof(WaveformReader), new WaveformReader());
            return (M8195PlaybackModel)Compose().GetExportedValues<PlaybackModel>().Single(p => p.Name == "M8195Duc");
        }
    }
}
