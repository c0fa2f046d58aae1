/*
 * Code-behind for the M8195 playback view, plus a view model built on the shared playback model.
 */
using Caliburn.Micro;

namespace SignalStudio.Hardware.Playback
{
    /// <summary>
    /// Interaction logic for M8195PlaybackView.xaml
    /// </summary>
    public partial class M8195PlaybackView
    {
        public M8195PlaybackView() {
            InitializeComponent();
        }
    }

    public class M8195PlaybackViewModel : PlaybackViewModel
    {
        public M8195PlaybackViewModel(PlaybackModel playbackModel)
            : base(playbackModel) {
            // Rewrites the M8195PlaybackViewModel part of the type name to PlaybackView, so
            // Caliburn.Micro's ViewLocator finds a view named PlaybackView for this view model.
            ViewLocator.NameTransformer.AddRule("M8195PlaybackViewModel", "PlaybackView");
        }
    }
}
