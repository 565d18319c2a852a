using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace BLEProxyServer.Tests
{
    /// <summary>
    /// Plays the reporting application: a TCP client on this machine that sends and receives the
    /// link's frames (id byte, little-endian UInt16 length, payload).
    /// </summary>
    internal class ReportingApplication : IDisposable
    {
        private static int s_NextPort = 46100;

        private readonly TcpClient m_Client;
        private readonly BinaryReader m_Reader;

        private ReportingApplication(TcpClient client)
        {
            m_Client = client;
            m_Client.ReceiveTimeout = 5000;
            m_Reader = new BinaryReader(m_Client.GetStream());
        }

        /// <summary>
        /// A port of its own for each link a test opens.
        /// </summary>
        public static ushort NextPort()
        {
            return (ushort)Interlocked.Increment(ref s_NextPort);
        }

        /// <summary>
        /// Connects once the proxy listens, retrying for a few seconds.
        /// </summary>
        public static ReportingApplication Connect(ushort port)
        {
            for (int attempt = 0; ; attempt++)
            {
                TcpClient client = new TcpClient();
                try
                {
                    client.Connect(IPAddress.Loopback, port);
                    return new ReportingApplication(client);
                }
                catch (SocketException)
                {
                    client.Close();
                    if (attempt == 100)
                    {
                        throw;
                    }
                    Thread.Sleep(50);
                }
            }
        }

        public void Send(byte id, params byte[] payload)
        {
            byte[] frame = SimulatedManikin.Bytes(w => { w.Write(id); w.Write((ushort)payload.Length); w.Write(payload); });
            m_Client.GetStream().Write(frame, 0, frame.Length);
        }

        /// <summary>
        /// The next frame, which must have the given id; returns its payload.
        /// </summary>
        public byte[] Receive(byte id)
        {
            byte receivedId = m_Reader.ReadByte();
            byte[] payload = m_Reader.ReadBytes(m_Reader.ReadUInt16());
            Assert.Equal(id, receivedId);
            return payload;
        }

        /// <summary>
        /// Whether a frame arrives within the time.
        /// </summary>
        public bool HasFrame(int milliseconds)
        {
            return m_Client.Client.Poll(milliseconds * 1000, SelectMode.SelectRead) && m_Client.Available > 0;
        }

        /// <summary>
        /// Sends an alive ping and waits for its answer, by when every earlier request has been
        /// handled; returns the battery level answered.
        /// </summary>
        public uint Ping()
        {
            Send((byte)Utility.CommandID.CMD_CLIENT_ALIVE_PING);
            return BitConverter.ToUInt32(Receive((byte)Utility.CommandID.CMD_CLIENT_ALIVE_PING), 0);
        }

        public void Dispose()
        {
            m_Client.Close();
        }

        /// <summary>
        /// Waits up to five seconds for the condition.
        /// </summary>
        public static void Eventually(Func<bool> condition)
        {
            Assert.True(SpinWait.SpinUntil(condition, 5000));
        }
    }

    /// <summary>
    /// One manikin session as BLEControlServer starts it: a BLEDevice named name:address,
    /// StartDeviceCommunication on a thread of its own, the reporting application connected.
    /// </summary>
    internal class ManikinSession : IDisposable
    {
        private static long s_NextAddress = 0xA0000000;

        public ManikinSession(Action<SimulatedManikin> setUp = null, bool withVentilationService = true)
        {
            Address = (ulong)Interlocked.Increment(ref s_NextAddress);
            Port = ReportingApplication.NextPort();
            Manikin = new SimulatedManikin(Address, withVentilationService);
            setUp?.Invoke(Manikin);
            Device = new BLEDevice();
            Device.ConnectedManikinName = "Anne:" + Address;
            Result = Task.Run(() => Device.StartDeviceCommunication(Port, (int)ManikinTypesSK.PCS, Address));
            Client = ReportingApplication.Connect(Port);
        }

        public ulong Address { get; private set; }
        public ushort Port { get; private set; }
        public SimulatedManikin Manikin { get; private set; }
        public BLEDevice Device { get; private set; }
        public Task<bool> Result { get; private set; }
        public ReportingApplication Client { get; private set; }

        /// <summary>
        /// The guidelines the session sends once it is set up.
        /// </summary>
        public byte[] ReceiveGuidelines()
        {
            return Client.Receive((byte)Utility.CommandID.CMD_GUIDELINES);
        }

        /// <summary>
        /// Ends the session as the reporting application does, then releases it as BLEControlServer does.
        /// </summary>
        public void Dispose()
        {
            Client.Dispose();
            Result.Wait(5000);
            Device.ReleaseResouces();
            Device.Dispose();
        }
    }
}
