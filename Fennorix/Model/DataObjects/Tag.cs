/*
 * Holds a tag name and two switch states. Only the switches raise PropertyChanged, through
 * OnPropertyChanged, which gets the property name from the caller.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Fennorix.Model.DataObjects
{
    /// <summary>
    /// A guest tag. Switches bind to IsSelected and IsUsedInTaggingMode, so changes are raised.
    /// </summary>
    public class Tag : INotifyPropertyChanged
    {
        bool isSelected, isUsedInTaggingMode;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Name { get; set; }

        public int Index { get; set; }

        /// <summary>
        /// "{tickettype}" is removed wherever it appears; a null Name gives null.
        /// </summary>
        public string FriendlyName => Name?.Replace("{tickettype}", "");

        public bool IsSelected
        {
            get { return isSelected; }
            // The event is raised on every set, even when the value is unchanged.
            set { isSelected = value; OnPropertyChanged(); }
        }

        public bool IsUsedInTaggingMode
        {
            get { return isUsedInTaggingMode; }
            set { isUsedInTaggingMode = value; OnPropertyChanged(); }
        }

        void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
