/*
 * Holds the available manikin names in an ObservableCollection, exposed through a property that
 * reads and replaces the backing field.
 */
using System.Collections.ObjectModel;
using System.Net.Sockets;

namespace BLEProxyServer
{
    public class ViewModel
    {
        private ObservableCollection<string> m_AvailableManikinNames;
        public ObservableCollection<string> AvailableManikinNames
        {
            get { return m_AvailableManikinNames; }
            set { m_AvailableManikinNames = value; }
        }
    }
}
