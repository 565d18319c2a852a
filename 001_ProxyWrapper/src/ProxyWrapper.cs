/*
 * Forwards connection, battery, hand-position, protocol-type and test-sample commands to a native
 * virtual board controller held as a raw pointer, passing that pointer to each native helper call.
 * CreateTCPConnection and CloseSocket check the pointer for null, and CloseSocket also locks on
 * m_lock. CreateTCPConnection and the test senders catch exceptions and print the message.
 * SendBatteryLevel, SendHandPos and SendProtocolTypeReply pass the pointer unchecked and let
 * exceptions propagate. Dispose follows the standard pattern, and both of its branches end in
 * DisposeNative.
 */
using System;

namespace ProxyWrapper
{
    public partial class ProxyWrapper : IDisposable
    {

        /// <summary>
        /// Every method here passes this pointer as the first argument to the native helper it
        /// calls.
        /// </summary>
        public unsafe VirtualBoardCommController* m_pVirtualBoardCommController;

        /// <summary>
        /// Only CloseSocket locks on this object; the other methods run without it.
        /// </summary>
        private object m_lock;

        private void DisposeManaged()
        {
            DisposeNative();
        }

        /// <summary>
        /// Returns 1 only when the native open succeeds. It returns 0 for a null controller, a
        /// failed open or a caught exception.
        /// </summary>
        public unsafe Int16 CreateTCPConnection(UInt16 portNumber, int manikinType)
        {
            Int16 bSuccess = 0;
            try
            {
                if (m_pVirtualBoardCommController != null)
                {
                    // OpenConnection is reached only while the controller has no link yet. A
                    // controller that is already connected keeps its link and the result stays 0.
                    if (!IsConnected(m_pVirtualBoardCommController))
                    {
                        // The bool result maps true to 1 and false to 0, so a port the native open
                        // rejects also gives 0.
                        bSuccess = (Int16)(OpenConnection(m_pVirtualBoardCommController, portNumber) ? 1 : 0);
                    }
                    else
                    {
                        bSuccess = 0;
                    }
                }
                else
                {
                    bSuccess = 0;
                }
            }
            catch (Exception ex)
            {
                // bSuccess stays at its initial 0 when the open throws, so a thrown open still
                // reports failure.
                System.Console.WriteLine(ex.Message);
            }

            return bSuccess;
        }

        public unsafe void SendBatteryLevel(UInt32 batteryLevel)
        {
            SetPercentBatteryPower(m_pVirtualBoardCommController, batteryLevel);
        }

        public unsafe void SendGLIndependentBinStats()
        {
            try
            {

                RunGLIndependentBinStatsTestCommand(m_pVirtualBoardCommController);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.Message);
            }
        }

        public unsafe void SendCompressionVentilationSamples(int compDepth, int ventVol)
        {
            try
            {

                RunCompressionVentilationSamplesTestCommand(m_pVirtualBoardCommController, compDepth, ventVol);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.Message);
            }
        }

        public unsafe void CloseSocket()
        {
            lock (m_lock)
            {
                try
                {

                    // With a null controller nothing is closed, and the method returns quietly.
                    if (m_pVirtualBoardCommController != null)
                    {
                        CloseConnection(m_pVirtualBoardCommController);
                    }
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine(ex.Message);

                }
            }
        }

        public unsafe void SendHandPos(byte handPos)
        {
            this.SendHandPosition(m_pVirtualBoardCommController, handPos);
        }
	
        public unsafe void SendProtocolTypeReply(int protocolType)
        {
            SendProtocolType(m_pVirtualBoardCommController, protocolType);
        }

        /// <summary>
        /// Both branches reach DisposeNative; the disposing flag only decides whether the call goes
        /// through DisposeManaged.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                DisposeManaged();
            }
            else
            {
                DisposeNative();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Once Dispose has run, the runtime will not call a finalizer for this object.
            GC.SuppressFinalize(this);
        }
    }
}
