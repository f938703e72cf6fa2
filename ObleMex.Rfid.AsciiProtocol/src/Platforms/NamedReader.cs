/*
 * Stores a reader's display name and info line; each setter goes through Set, which raises
 * PropertyChanged with the calling property's name only when the value actually changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ObleMex.Rfid.AsciiProtocol.Platforms
{
    /// <summary>
    /// Provides a base for an Info line for a reader
    /// </summary>
    public class NamedReader : Extensions.INamedReader, INotifyPropertyChanged
    {
        private string displayInfoLine;
        private string displayName;

        public event PropertyChangedEventHandler PropertyChanged;

        public string DisplayInfoLine
        {
            get { return displayInfoLine; }
            set { Set(ref displayInfoLine, value); }
        }

        public string DisplayName
        {
            get { return displayName; }
            set { Set(ref displayName, value); }
        }

        public override string ToString()
        {
            return GetType().Name + " " + DisplayName;
        }

        /// <summary>
        /// CallerMemberName fills propertyName with the calling property, e.g. DisplayName, so
        /// setters pass no string; returns true only when the field changed.
        /// </summary>
        protected virtual bool Set<TField>(ref TField field, TField value,
                                     [CallerMemberName] string propertyName = "")
        {
            if (!Equals(field, value))
            {
                field = value;
                RaisePropertyChanged(propertyName);
                return true;
            }
            return false;
        }

        protected virtual void RaisePropertyChanged([CallerMemberName] string propertyName = "")
        {
            // Copies the handler to a local so an unsubscribe between the null check and the call
            // cannot cause a null invocation.
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
