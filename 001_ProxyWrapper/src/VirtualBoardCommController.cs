using System;

namespace ProxyWrapper
{
    /// <summary>
    /// Unmanaged state of one link to the reporting application. The socket objects cannot live
    /// in an unmanaged struct, so ProxyWrapper holds them beside it.
    /// </summary>
    public struct VirtualBoardCommController
    {
        public UInt16 m_PortNumber;
        /// <summary>
        /// Set while a link is open: from OpenConnection until CloseConnection.
        /// </summary>
        public int m_IsConnected;
    }
}
