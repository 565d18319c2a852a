using System;
using System.Collections.Generic;
using Windows.Storage.Streams;

namespace BLEProxyServer
{
    internal static class Utility
    {
        //To Fetch Byte Values from Wuindows Storage IBuffer parameter
        public static byte[] GetBytesfromBuffer(IBuffer buffer)
        {
            // Stays null for a null or empty buffer and when reading throws. Callers must handle
            // null, never an empty array.
            byte[] bytes = null;            
             try
            {
                if (buffer != null && buffer.Length > 0)
                {
                    // The array is sized to buffer.Length, so ReadBytes fills it completely in one
                    // call.
                    bytes = new byte[buffer.Length];
                   DataReader.FromBuffer(buffer).ReadBytes(bytes);
                  
                }
             }
             catch(Exception)
             {
             }
            return bytes;
        }

        /// <summary>
        /// To Split Version Number String
        /// </summary>
        /// <param name="versionNumber">Version Number</param>
        /// <returns>Individual Numbers of Version String</returns>
        public static uint[] SplitVersionNumberStringOnDot(string versionNumber)
        {
            string[] splittedVersionNumber = null;
            uint[] returnValue = null;
            // Throws on a null versionNumber. Split always gives at least one element, so the
            // length check never fails for a non-null string.
            splittedVersionNumber = versionNumber.Split('.');
            if (splittedVersionNumber.Length > 0)
            {
                returnValue = new uint[splittedVersionNumber.Length];
                for ( int i = 0 ; i < splittedVersionNumber .Length ;i++)
                {
                    // Convert.ToUInt32 throws on empty or non-numeric parts and is not caught
                    // here. For example, "1.2.10" gives {1, 2, 10}, and "1..2" throws.
                    returnValue[i] = Convert.ToUInt32(splittedVersionNumber[i]);
                }
            }
            return returnValue;
        }

        /// <summary>
        /// These are public static fields, not const, so any code can reassign them at runtime.
        /// </summary>
        public static int NUM_OF_SELECTED_MANIKINS = 6;
        public static int UDP_GROUP_PORT = 55555;
        /// <summary>
        /// Where the UDP announcements go: the broadcast address, so that every machine on the
        /// local network receives them.
        /// </summary>
        public static System.Net.IPAddress UDP_BROADCAST_ADDRESS = System.Net.IPAddress.Broadcast;
        
        public static String STANDARD_BLE_NAME = "RA QCPR BLE";

        //Enumaration of commands supported by the system
        public enum CommandID
        {
            CMD_NOT_DEFINED = -10,
            CMD_REQ_VERSIONINFO = 9,
            CMD_GUIDELINES = 22,
            CMD_CLIENT_ALIVE_PING = 42,
            CMD_SESSION_CONTROL = 117,
            CMD_CPR_PROTOCOL_CTRL = 120,
            CMD_START = 21,
            CMD_ENTER_IDLE_STATE = 4,
            CMD_REQ_CPR_STATS = 39
        };

        //TCP port constants
        public static ushort PORT_STARTING_SERIES = 2001;                   // Port numbers for the communication - ports in range [2001..20xx]
        
        //Protocol Session Start/Stop Values
        public static byte SESSION_VALUE_START = 3;
        /// <summary>
        /// The byte session values mirror the int SESSION_* values further down. Both sets must be
        /// kept in step.
        /// </summary>
        public static byte SESSION_VALUE_STOP = 0;
        public static byte SESSION_VALUE_ABORT = 1;
        public static byte SESSION_VALUE_CONFIG = 255;
        public static byte SESSION_VALUE_AUTO_START = 4;
     
        //Authentication Signature values
        public static List<byte> AUTH_BYTE_VALUES = new List<byte>(){0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00};    // Authentication challenge
        
        
        
      
        
        /// <summary>
        /// Delay in milliseconds between UDP broadcasts.
        /// </summary>
        public static int UDP_BROADCAST_SLEEP_INTERVAL = 4000;  //msec
        /// <summary>
        /// A name starting at index 60 with at most 32 bytes ends by index 91, which fits within
        /// this 120-byte buffer.
        /// </summary>
        public static int BUFFER_SIZE = 120;
        public static int BLE_NAME_MAX_LENGTH = 32;

        //Buffer staring index for BLE name in control packet which is sent to manikin as name is stored at index 60 in array
        public static int BLE_NAME_STORAGE_BUFFER_STARTING_INDEX = 60;

        //Protocol Enumration for Adult/Child
        public static byte PROTOCOL_SINGLE_CPR = 1;          // Represents CPR with 30:2 single rescuer
        /// <summary>
        /// Values 1 to 5 select a fixed protocol. 255 asks for automatic detection.
        /// </summary>
        public static byte PROTOCOL_TWO_CPR = 2;             // Represents CPR with 30:2 two rescuers
        public static byte PROTOCOL_COMP_ONLY = 3;           // Represents compression only
        public static byte PROTOCOL_VENTS_ONLY = 4;          // Represents ventilation only
        public static byte PROTOCOL_HIGH_PERF = 5;           // Represents high performance protocol
        public static byte PROTOCOL_AUTOMATIC = 255;          // Represents automatic protocol detection

        //Accelerometer update time
        public static uint SAMPLING_RATE_INTERVAL = 20; //msec
        
        //Sending Series of Compressions and Ventilations configured values
        public static byte NUM_COMPRESSIONS_IN_SERIES = 30;
        /// <summary>
        /// Together with the 30 above, this gives the 30:2 series named in the protocol comments.
        /// </summary>
        public static byte NUM_VENTILATIONS_IN_SERIES = 2;


        // System Tray Messages
        public static String WINDOW_DESCRIPTION = "Skillreporter BLE Enabler enables Skillreporter to communicate with the next generation Resusci Anne QCPR manikins with BLE. Please launch Skillreporter and select the manikin you want to use under Network manikins.";
        public static String ICON_NAME = "bleproxyicon.ico";
        public static String RESTORE = "Restore";
        public static String EXIT = "Exit";
        public static String NOTIFY_TEXT = "Skillreporter BLE Enabler Running";

        //Bluetooth notification messages
        public static String BLUETOOTH_NOTIFY_TEXT = "Bluetooth is not Enabled";
        public static String BLUETOOTH_ON_NOTIFY_TEXT = "Bluetooth is Enabled";
        public static String BALLOON_TIP_TITLE = "Skillreporter BLE Enabler";
        public static String BALLOON_TIP_TEXT = "Skillreporter BLE Enabler Application is running in System Tray";
        
        public static String BLUETOOTH_BALLOON_TIP_TITLE = "Please turn ON the Bluetooth";
        public static String BLUETOOTH_BALLOON_TIP_TEXT = "Bluletooth is OFF";

        public static String BLUETOOTH_ON_BALLOON_TIP_TITLE = "Bluetooth is turned ON, SkillReporter will now continue";
        public static String BLUETOOTH_ON_BALLOON_TIP_TEXT = "Bluetooth is ON";

        public static int BALLOON_TIP_TIMEOUT = 1000;
        public static String SKILL_REPORTER_EXE_NAME = "SkillReporter";

        public static int TASK_DELAY = 1000; // miliseconds


        //Proxy Server Socket values for disconnect and battery level default value
        public static int SOCKET_DISCONNECT_VALUE = -1;
        public static uint BATTERY_DEFAULT_VALUE = 100;

        //Command Operation Values for Session Start/ Stop / Abort
        public static int SESSION_CMD_CONFIG = 0xFF;    // Administrative command operations
        /// <summary>
        /// Here stop is 1, while SESSION_STOP and SESSION_VALUE_STOP are 0. These are separate
        /// operation codes, not interchangeable.
        /// </summary>
        public static int SESSION_CMD_STOP = 1;         // Stop / Idle command

        /// <summary>
        /// Same numbers as the byte SESSION_VALUE_* constants, typed as int.
        /// </summary>
        public static int SESSION_CONFIG = 255;
        public static int SESSION_STOP = 0;
        public static int SESSION_ABORT = 1;
        public static int SESSION_START = 3;
        public static int SESSION_AUTO_START = 4;

        //Bluetooth select query string for WMI Query in Win32_PnPEntity class to search "BTHLEDEVICE" service
        public static string BLUETOOTH_SELECT_QUERY = "SELECT DeviceId FROM Win32_PnPEntity WHERE service='BthLEEnum'";

        /// <summary>
        /// Enumeration for Guideline Compression Data Type
        /// </summary>
        public enum GuidelineCompDataType
        {
            /// <summary>
            /// Explicit values 0 to 5, one for each compression group class in
            /// GuidelineServiceData.
            /// </summary>
            COMP_DEPTH = 0,
            COMP_RELEASE = 1,
            COMP_RATE = 2,
            COMP_INACTIVITY = 3,
            COMP_COUNT = 4,
            COMP_HANDPOS = 5,
        }
        /// <summary>
        /// Enumeration for Guideline Ventilation Data Type
        /// </summary>
        public enum GuidelineVentDataType 
        {
            /// <summary>
            /// Implicit values 0 to 3, in the same order as the ventilation group classes.
            /// </summary>
            VENT_VOLUME,
            VENT_RATE,
            VENT_COUNT,
            VENT_INACTIVITY

        }
        /// <summary>
        /// Splitting Manikin Name and BLE Name From BLE Manikin List Box
        /// </summary>
        /// <param name="str">Manikin List Box Values</param>
        /// <returns></returns>
        public static string GetManikinName(string str)
        {
            // Returns the text before the first ':'. For example, "Anne:RA QCPR BLE" gives "Anne",
            // and a string with no ':' is returned whole.
            string[] ManikinDetails = null;          
            // A null or empty input gives String.Empty. Split always returns at least one element,
            // so the Length check always passes.
            if (str != null && str != String.Empty)
            {
                ManikinDetails = str.Split(':');
                
                if (ManikinDetails.Length > 0)
                {
                    return ManikinDetails[0];
                }
            }
            
            return String.Empty;
        }
    }
}
