/*
 * Bindable item pairing a color string with a checked flag; the toolkit generates change-notifying
 * properties from the attributed fields.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace d_Viewer
{
    public partial class ChannelItem : ObservableObject
    {
        public ChannelItem(string color, bool isChecked)
        {
            // Sets the fields directly, so no change notifications fire during construction.
            _color = color;
            _isChecked = isChecked;
        }

        [ObservableProperty]
        private string _color;

        [ObservableProperty]
        private bool _isChecked;
    }
}
