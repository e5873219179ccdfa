/*
 * Contract for objects that pass their properties to a serialiser and raise change notifications.
 */
using System.ComponentModel;

namespace DiagProtocol
{
    public interface I_Serialable : INotifyPropertyChanged
    {
        void Access(I_Serialiser serialiser);

        void NotifyPropertyChanged(string propertyName = "");
    }
}
