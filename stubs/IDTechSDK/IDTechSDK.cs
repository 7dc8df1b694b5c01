// Stand-in for the card reader SDK (namespace IDTechSDK) and for the reader attached to it. It holds
// only the members that SelnoLor calls. The hex and text conversions are real; the reader is a plain
// stand-in with no protocol logic: the caller attaches it with attachReader, queues its replies with
// queueReply, and reads back every frame sent to it, in order, with sentFrames.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace IDTechSDK
{
    /// <summary>
    /// Results of the SDK calls. Reader status words (two bytes) are cast to it as they are.
    /// </summary>
    public enum RETURN_CODE
    {
        RETURN_CODE_DO_SUCCESS = 0,
        PKI_SMFG_SUCCESS = 0,
        RETURN_CODE_DO_FAIL = 0xF001,
        RETURN_CODE_FAIL = 0xF002,
        FAIL_RC = 0xF003,
        RETURN_CODE_RSP_BUF_ERR = 0xF004,
        CLR_ROUTINE_CA_FAIL = 0xF101,
        CLR_ROUTINE_CA_SET_TIME_FAIL = 0xF102,
        PKI_CLR_ROUTINE_CA_CREATE_COMMANDSTRING_FAIL = 0xF103,
        PKI_SMFG_ERROR_DATA_BLANK = 0xF201,
        PKI_SMFG_ERROR_PREPARE_COMMAND_STRING = 0xF202
    }

    public enum DEVICE_PROTOCOL_Types
    {
        DEVICE_PROTOCOL_UNKNOWN = 0,
        DEVICE_PROTOCOL_VP3300,
        DEVICE_PROTOCOL_VP5350,
        DEVICE_PROTOCOL_VPMC,
        DEVICE_PROTOCOL_NGA,
        DEVICE_PROTOCOL_IMAGING
    }

    public enum IDT_DEVICE_Types
    {
        IDT_DEVICE_UNKNOWN = 0,
        IDT_DEVICE_BT_EASYTAP,
        IDT_DEVICE_BT_EASYTAP3,
        IDT_DEVICE_USB_SHUTTLE,
        IDT_DEVICE_AUDIO_JACK,
        IDT_DEVICE_KIOSK_IMAGE,
        IDT_DEVICE_VANGUARD
    }

    public class constants
    {
        public const int defaultTimeout = 3000;
    }

    public class errorCode
    {
        public static string getErrorString(RETURN_CODE rt)
        {
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return "Success";
            }
            if (Enum.IsDefined(typeof(RETURN_CODE), rt))
            {
                return rt.ToString().Replace('_', ' ');
            }
            return String.Format("Reader status {0:X4}", (int)rt);
        }
    }

    public class Common
    {
        /// <summary>
        /// Hex text to bytes; throws FormatException on an odd length or a non-hex digit.
        /// </summary>
        public static byte[] getByteArray(string hex)
        {
            hex = hex ?? "";
            if (hex.Length % 2 != 0)
            {
                throw new FormatException("Hex text of odd length: " + hex);
            }
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = byte.Parse(hex.Substring(i * 2, 2), NumberStyles.AllowHexSpecifier);
            }
            return bytes;
        }

        public static string getHexStringFromBytes(byte[] bytes)
        {
            return bytes == null ? "" : BitConverter.ToString(bytes).Replace("-", "");
        }

        /// <summary>
        /// Hex text to ASCII text; text that is not hex gives "".
        /// </summary>
        public static string hexStringToString(string hex)
        {
            try
            {
                return Encoding.ASCII.GetString(getByteArray(hex));
            }
            catch (FormatException)
            {
                return "";
            }
        }

        public static string stringToHexString(string text)
        {
            return getHexStringFromBytes(Encoding.ASCII.GetBytes(text ?? ""));
        }

        /// <summary>
        /// A frame with no data: command, sub-command, a zero selector and a zero two-byte length.
        /// </summary>
        public static byte[] grsiP2Command(byte command, byte subCommand)
        {
            return new byte[] { command, subCommand, 0x00, 0x00, 0x00 };
        }
    }

    public class StringHelper
    {
        public static string ASCIItoHex(string text)
        {
            return Common.stringToHexString(text);
        }
    }

    public class IDTechComm
    {
        public static bool calcNextITP;
        public static bool calcNextNGA;

        public static RETURN_CODE sendCommand(byte[] command, ref byte[] response, bool calcMAC, int timeout, string deviceCMD = "")
        {
            return IDT_Device.exchange(command, ref response);
        }

        public static RETURN_CODE sendCommand(byte[] command, ref byte[] response, bool calcMAC, string deviceCMD)
        {
            return IDT_Device.exchange(command, ref response);
        }
    }

    public class IDT_Device
    {
        private static readonly IDT_Device shared = new IDT_Device();
        private static DEVICE_PROTOCOL_Types protocol;
        private static IDT_DEVICE_Types deviceType;
        private static readonly Queue<KeyValuePair<RETURN_CODE, byte[]>> replies = new Queue<KeyValuePair<RETURN_CODE, byte[]>>();
        private static readonly List<byte[]> frames = new List<byte[]>();

        public static IDT_Device SharedController
        {
            get { return shared; }
        }

        public static IDT_Device sharedController
        {
            get { return shared; }
        }

        /// <summary>
        /// Stand-in: attaches a reader of this protocol and type, with no reply queued and no frame sent.
        /// </summary>
        public static void attachReader(DEVICE_PROTOCOL_Types protocolType, IDT_DEVICE_Types type)
        {
            protocol = protocolType;
            deviceType = type;
            replies.Clear();
            frames.Clear();
        }

        /// <summary>
        /// Stand-in: the reader's next reply, its status and the bytes that replace the response.
        /// </summary>
        public static void queueReply(RETURN_CODE status, byte[] reply)
        {
            replies.Enqueue(new KeyValuePair<RETURN_CODE, byte[]>(status, reply));
        }

        /// <summary>
        /// Stand-in: every frame sent to the reader since it was attached, in order.
        /// </summary>
        public static List<byte[]> sentFrames()
        {
            return new List<byte[]>(frames);
        }

        internal static RETURN_CODE exchange(byte[] frame, ref byte[] response)
        {
            frames.Add(frame ?? new byte[0]);
            if (replies.Count == 0)
            {
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            }
            KeyValuePair<RETURN_CODE, byte[]> reply = replies.Dequeue();
            response = reply.Value;
            return reply.Key;
        }

        public static DEVICE_PROTOCOL_Types getProtocolType()
        {
            return protocol;
        }

        public static IDT_DEVICE_Types getDeviceType()
        {
            return deviceType;
        }

        public static bool NGA_getCalcNextMACSetting()
        {
            return IDTechComm.calcNextNGA;
        }

        public RETURN_CODE device_sendVivoCommandP2_ext(byte command, byte subCommand, byte[] data, ref byte[] response, int timeout, bool calcMAC, string deviceCMD = "")
        {
            byte[] frame = new byte[2 + (data == null ? 0 : data.Length)];
            frame[0] = command;
            frame[1] = subCommand;
            if (data != null)
            {
                Array.Copy(data, 0, frame, 2, data.Length);
            }
            return exchange(frame, ref response);
        }

        public RETURN_CODE device_sendDataCommand(string hex, bool calcLRC, ref byte[] response, int timeout, bool calcMAC, string deviceCMD)
        {
            return exchange(Common.getByteArray(hex), ref response);
        }

        public RETURN_CODE device_sendDataCommand_ext(string hex, bool calcLRC, ref byte[] response, int timeout, bool calcMAC, string deviceCMD = "")
        {
            return exchange(Common.getByteArray(hex), ref response);
        }

        public RETURN_CODE device_getNonce(byte[] serial, ref byte[] nonce)
        {
            return exchange(serial, ref nonce);
        }
    }
}
