/*
 * Drives secure manufacturing operations on a device through IDTechSDK: reading certificates and
 * nonces, setting or removing CRLs, and sending signed commands such as master reset, key
 * deletion, certificate load and whitelist changes. Nearly every operation first branches on
 * IDT_Device.getProtocolType(), because VP5350 devices take raw framed commands through
 * IDTechComm.sendCommand while other protocols take command and subcommand bytes through
 * device_sendVivoCommandP2_ext or device_sendDataCommand. Signed operations follow one order:
 * fetch a nonce or make a validity window, build the text to sign, have PKIWeb.API sign it, wrap
 * the signature into a command string with RKIUtility, then send. The many small wrappers only fix
 * command bytes and a protocol gate before handing off to SMFG_SendCommandNonce,
 * SMFG_SendCommandNonceWithUser or SMFG_SendCommandTimestamp. The class keeps no state, and
 * results come back through ref parameters and a RETURN_CODE.
 */
using System;
using System.Linq;
using System.Text;
using IDTechSDK;
using RKIUtility;
using PKIWeb;

namespace SelnoLor
{
    /// <summary>
    /// Holds only static methods and no fields, so each call reads the device protocol and device
    /// type afresh from IDT_Device.
    /// </summary>
    public class SMFG
    {
        /// <summary>
        /// The constructor does no work; callers use the static methods directly.
        /// </summary>
        public SMFG()
        {

        }
        /// <summary>
        /// Reads the CSK certificate into certCSK. On VP5350 it sends a command that RKI builds
        /// from code "105", or from "133" on either EasyTap device type, and parses the reply
        /// itself. On every other protocol it sends command 05, subcommand 34, and the device call
        /// fills certCSK directly. It returns the send result, or on VP5350 an error code taken
        /// from an error reply.
        /// </summary>
        public static RETURN_CODE GetDeviceCert(ref byte[] certCSK, int timeout = 30000)
        {
            byte[] data = null;
            RETURN_CODE rt;

            if (IDT_Device.getProtocolType() == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VP5350)
            {
                rt = RETURN_CODE.FAIL_RC;
                // The 50-byte buffer is only a starting value; sendCommand takes it by ref, so the
                // checks below read whatever array it leaves there.
                byte[] respDevice = new byte[50];
                RKIUtility.RKI rki = new RKIUtility.RKI();
                string tmpStrCommmand = "";
                string[] rki_params = new string[2];

                string _commandstring = "105";
                if (IDT_Device.getDeviceType() == IDT_DEVICE_Types.IDT_DEVICE_BT_EASYTAP || IDT_Device.getDeviceType() == IDT_DEVICE_Types.IDT_DEVICE_BT_EASYTAP3)
                {
                    _commandstring = "133";
                }

                bool bR = rki.createCommandString(rki_params, _commandstring, "0000", ref tmpStrCommmand);

                byte[] byteCommand20 = Common.getByteArray(tmpStrCommmand);
                // On this branch the caller's timeout is replaced by 60000 ms before the send.
                timeout = 60000;
                rt = IDTechSDK.IDTechComm.sendCommand(byteCommand20, ref respDevice, true, timeout);

                if (respDevice[0] == 130 && (respDevice.Length > 128))
                {
                }
                else if ((respDevice.Length == 128) || (respDevice.Length == 256) || (respDevice.Length == 512))
                {
                    if (respDevice[0] == 128)
                    {
                        // Only a reply of exactly 128, 256 or 512 bytes led by 0x80 is read as an
                        // error, with a big-endian code in bytes 1 and 2; for example, 80 01 02
                        // gives 0x0102 as the RETURN_CODE.
                        rt = (RETURN_CODE)((respDevice[1] << 8) + respDevice[2]);
                    }
                }

                // The CSK length is little-endian in bytes 2 and 3 and its data starts at byte 4,
                // so bytes 00 02 give 512 bytes copied from offsets 4 to 515. This parse runs
                // whatever rt holds, and Array.Copy throws if the reply is shorter than the length
                // it declares.
                certCSK = new byte[respDevice[2] + respDevice[3] * 256];
                Array.Copy(respDevice, 4, certCSK, 0, certCSK.Length);

            }
            else
            {
                // Other protocols send command 05, subcommand 34 with no data; the device call
                // writes the reply into certCSK and uses the caller's timeout as given.
                rt = IDT_Device.SharedController.device_sendVivoCommandP2_ext(Common.getByteArray("05")[0], Common.getByteArray("34")[0], data, ref certCSK, timeout, true);
            }

            return rt;
        }
        /// <summary>
        /// Reads both certificates into certCSK and certCEK. The branch is picked by cmdSeqNum,
        /// which is 105 by default and 133 on VP5350, and the two branches expect different reply
        /// layouts: CSK first for 105, CEK first for 133. On the 105 path certCEK keeps the value
        /// the caller passed unless the reply is longer than 1024 bytes and reaches past the CSK.
        /// </summary>
        public static RETURN_CODE GetDeviceCert2(ref byte[] certCSK, ref byte[] certCEK, int timeout = 30000)
        {
            byte[] data = null;
            RETURN_CODE rt = RETURN_CODE.FAIL_RC;
            // This 512-byte buffer is only a starting value; the device calls take it by ref, and
            // the lengths read below come from the array they leave.
            byte[] byteOutStringFromDevice = new byte[512];
            DEVICE_PROTOCOL_Types deviceType = IDT_Device.getProtocolType();
            int cmdSeqNum = 105;
            if (deviceType == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VP5350)
            {
                cmdSeqNum = 133;
            }
            switch (cmdSeqNum)
            {
                case 105:
                    {
                        rt = IDT_Device.SharedController.device_sendVivoCommandP2_ext(Common.getByteArray("05")[0], Common.getByteArray("34")[0], data, ref byteOutStringFromDevice, timeout, true);
                        // The reply as upper-case hex text, used only to test its first two bytes
                        // against 82 10.
                        string respString = Common.getHexStringFromBytes(byteOutStringFromDevice).ToUpper();
                        int rspLength = byteOutStringFromDevice.Length;

                        // As a fallback, certCSK gets everything after the first two bytes in an
                        // array as long as the whole reply, so its last two bytes stay zero; the
                        // branches below replace it when the reply matches a known layout.
                        certCSK = new byte[rspLength];
                        if (rspLength > 2)
                        {
                            Array.Copy(byteOutStringFromDevice, 2, certCSK, 0, rspLength - 2);
                        }

                        // A reply that starts with 82 10 holds the CSK alone.
                        if (respString.StartsWith("8210"))
                        {
                            certCSK = new byte[byteOutStringFromDevice[2] + byteOutStringFromDevice[3] * 256];
                            Array.Copy(byteOutStringFromDevice, 4, certCSK, 0, certCSK.Length);
                        }

                        else if (rspLength > 1024) //8205 and 8200
                        {
                            certCSK = new byte[byteOutStringFromDevice[2] + byteOutStringFromDevice[3] * 256];
                            int lenCSK = certCSK.Length;
                            Array.Copy(byteOutStringFromDevice, 4, certCSK, 0, certCSK.Length);

                            // Worked case: a declared CSK length of 512 (bytes 00 02) gives
                            // offsetToCEK 516, so the CEK length sits at 518 and 519 and its data
                            // starts at 520.
                            int offsetToCEK = lenCSK + 4;
                            if (rspLength > offsetToCEK)
                            {
                                // The CEK length is little-endian at offsetToCEK + 2 and + 3. The data
                                // starts at offsetToCEK + 4.
                                certCEK = new byte[byteOutStringFromDevice[offsetToCEK + 2] + byteOutStringFromDevice[offsetToCEK + 3] * 256];
                                Array.Copy(byteOutStringFromDevice, offsetToCEK + 4, certCEK, 0, certCEK.Length);
                            }
                        }
                        break;
                    }
                case 133:
                    {
                        // VP5350 takes a fixed raw command through IDTechComm.sendCommand, using
                        // the caller's timeout.
                        rt = IDTechSDK.IDTechComm.sendCommand(Common.getByteArray("9901000005014105712C"), ref byteOutStringFromDevice, true, timeout);
                        int rspLength = byteOutStringFromDevice.Length;

                        // Same fallback as the 105 path, but here it is always overwritten,
                        // because the CEK-first parse below runs on every reply.
                        certCSK = new byte[rspLength];
                        if (rspLength > 2)
                        {
                            Array.Copy(byteOutStringFromDevice, 2, certCSK, 0, rspLength - 2);
                        }

                        // A reply that is not led by 0x82, or is under 300 bytes, is checked for
                        // the error form: exactly 128, 256 or 512 bytes led by 0x80, whose bytes 1
                        // and 2 give a big-endian code. Either way, the parse below still runs.
                        if (byteOutStringFromDevice[0] != 0x82 || byteOutStringFromDevice.Length < 300)
                        {
                            if (byteOutStringFromDevice.Length == 128 || byteOutStringFromDevice.Length == 256 || byteOutStringFromDevice.Length == 512)
                            {
                                if (byteOutStringFromDevice[0] == 128)
                                {
                                    rt = (RETURN_CODE)((byteOutStringFromDevice[1] << 8) + byteOutStringFromDevice[2]);
                                }
                            }
                        }

                        // In this layout the CEK comes first. Its length is little-endian in bytes
                        // 2 and 3, after the tag, and its data starts at byte 4. The CSK block
                        // follows with the same 4-byte header, its length at 6 + CEK length.
                        certCEK = new byte[byteOutStringFromDevice[2] + byteOutStringFromDevice[3] * 256];
                        // Example: a CEK length of 256 (bytes 00 01) puts the CSK length in bytes
                        // 262 and 263 and its data from byte 264.
                        certCSK = new byte[byteOutStringFromDevice[6 + certCEK.Length] + byteOutStringFromDevice[7 + certCEK.Length] * 256];

                        Array.Copy(byteOutStringFromDevice, 4, certCEK, 0, certCEK.Length);
                        // The CSK data starts after its header, at 8 + CEK length. Both copies
                        // throw if the reply is shorter than the lengths it declares.
                        Array.Copy(byteOutStringFromDevice, 8 + certCEK.Length, certCSK, 0, certCSK.Length);

                        break;
                    }
                case 266:
                default:
                    break;
            }

            // Returns the send result, or the code from an error reply on the 133 path; an
            // Array.Copy that throws ends the method with that exception instead.
            return rt;
        }

        /// <summary>
        /// Works like GetDeviceCert, but on VP5350 it also hands back the raw reply in
        /// deviceResponse. VP5350 sends a fixed command with a 60000 ms timeout; other protocols
        /// send 05/34 with 3000 ms and leave deviceResponse untouched.
        /// </summary>
        public static RETURN_CODE GetDeviceCertReturnResponse(ref byte[] certCSK, ref byte[] deviceResponse)
        {
            // A 2048-byte starting buffer, passed by ref to sendCommand, which may leave a
            // different array in its place.
            byte[] byteOutStringFromDevice = new byte[2048];
            int timeout = 3000;
            RETURN_CODE rt;
            if (IDT_Device.getProtocolType() == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VP5350)
            {
                rt = IDTechSDK.IDTechComm.sendCommand(Common.getByteArray("99010000050105712C"), ref byteOutStringFromDevice, true, 60000);
                int rspLength = byteOutStringFromDevice.Length;

                certCSK = new byte[rspLength];
                if (rspLength > 2)
                {
                    Array.Copy(byteOutStringFromDevice, 2, certCSK, 0, rspLength - 2);
                }

                // deviceResponse refers to the same array as the reply, not a copy, so a caller
                // that changes one sees the change in the other.
                deviceResponse = byteOutStringFromDevice;

                // As in GetDeviceCert2, rt is replaced only for a reply of exactly 128, 256 or 512
                // bytes led by 0x80, using its big-endian code from bytes 1 and 2; the CSK parse
                // below runs in all cases.
                if (byteOutStringFromDevice[0] != 0x82 || byteOutStringFromDevice.Length < 300)
                {
                    if (byteOutStringFromDevice.Length == 128 || byteOutStringFromDevice.Length == 256 || byteOutStringFromDevice.Length == 512)
                    {
                        if (byteOutStringFromDevice[0] == 128)
                        {
                            rt = (RETURN_CODE)((byteOutStringFromDevice[1] << 8) + byteOutStringFromDevice[2]);
                        }
                    }
                }

                // As in GetDeviceCert, the CSK length is little-endian in bytes 2 and 3, after the
                // tag, and the data starts at byte 4. For example, 00 02 gives 512 bytes.
                certCSK = new byte[byteOutStringFromDevice[2] + byteOutStringFromDevice[3] * 256];
                Array.Copy(byteOutStringFromDevice, 4, certCSK, 0, certCSK.Length);
            }
            else
            {
                byte[] data = null;
                rt = IDT_Device.SharedController.device_sendVivoCommandP2_ext(Common.getByteArray("05")[0], Common.getByteArray("34")[0], data, ref certCSK, timeout, true);
            }

            return rt;
        }

        /// <summary>
        /// Sends a CRL built from ArrayString as command 01, subcommand 23, only on VP3300 and
        /// VP5350; any other protocol gets FAIL_RC and strResponse is left as it was. ArrayString
        /// needs at least six entries, since entry 5 is read first: a shorter array throws
        /// IndexOutOfRangeException, and an empty or null entry 5 returns CLR_ROUTINE_CA_FAIL.
        /// </summary>
        public static RETURN_CODE SMFG_SetCRL(string[] ArrayString, ref string strResponse)
        {
            string _commandstring = "";
            byte[] byteOutStringFromDevice = null;
            byte[] cmdBuff = null;
            int timeout = IDTechSDK.constants.defaultTimeout;
            RETURN_CODE rt = RETURN_CODE.FAIL_RC;

            DEVICE_PROTOCOL_Types pType = IDT_Device.getProtocolType();
            if (pType == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VP3300 || pType == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VP5350)
            {
                if (string.IsNullOrEmpty(ArrayString[5]))
                {
                    strResponse = "ERROR: No Data Obtained!";
                    return RETURN_CODE.CLR_ROUTINE_CA_FAIL;
                }


                RKIUtility.CommandHelper rki = new RKIUtility.CommandHelper();
                // create_IDGCommandString turns the whole array into one hex command string and
                // gets strResponse by ref; a false result returns
                // PKI_CLR_ROUTINE_CA_CREATE_COMMANDSTRING_FAIL before anything is sent.
                bool bR = rki.create_IDGCommandString(ArrayString, ref _commandstring, ref strResponse);
                if (!bR)
                {
                    return RETURN_CODE.PKI_CLR_ROUTINE_CA_CREATE_COMMANDSTRING_FAIL;
                }

                cmdBuff = Common.getByteArray(_commandstring);
                rt = IDT_Device.SharedController.device_sendVivoCommandP2_ext(Common.getByteArray("01")[0], Common.getByteArray("23")[0], cmdBuff, ref byteOutStringFromDevice, timeout, true);

                // Only RETURN_CODE_DO_SUCCESS counts as success, and any other code is turned into
                // text by errorCode.getErrorString. The device reply in byteOutStringFromDevice is
                // not read.
                if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    strResponse = "Set CRL Success";
                }
                else
                { 
                    strResponse = "Error: " + errorCode.getErrorString(rt) + ".";
                }
            }
            else
            {
                rt = RETURN_CODE.FAIL_RC;
            }

            return rt;
        }
        /// <summary>
        /// Sends a CRL removal as command 01, subcommand 31. The protocol gate is the inverse of
        /// SMFG_SetCRL: unknown, VP3300 and VP5350 are refused and every other protocol proceeds.
        /// Each early exit returns FAIL_RC rather than a specific code; only the empty-entry exit
        /// sets its own message.
        /// </summary>
        public static RETURN_CODE SMFG_RemoveCRL(string[] ArrayString, ref string strResponse)
        {
            string _commandstring = "";
            byte[] byteOutStringFromDevice = null;
            byte[] cmdBuff = null;
            int timeout = IDTechSDK.constants.defaultTimeout;
            RETURN_CODE rt = RETURN_CODE.FAIL_RC;

            DEVICE_PROTOCOL_Types pType = IDT_Device.getProtocolType();
            if (pType == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_UNKNOWN || pType == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VP3300 ||
                pType == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VP5350)
            {
                rt = RETURN_CODE.FAIL_RC;
            }
            else
            {
                // Entry 5 is read here too, so ArrayString needs at least six entries.
                if (string.IsNullOrEmpty(ArrayString[5]))
                {
                    strResponse = "ERROR: No Data Obtained!";
                    return rt;
                }

                RKIUtility.CommandHelper rki = new RKIUtility.CommandHelper();
                bool bR = rki.create_IDGCommandString(ArrayString, ref _commandstring, ref strResponse);

                if (!bR)
                {
                    return rt;
                }
                cmdBuff = Common.getByteArray(_commandstring);
                rt = IDT_Device.SharedController.device_sendVivoCommandP2_ext(Common.getByteArray("01")[0], Common.getByteArray("31")[0], cmdBuff, ref byteOutStringFromDevice, timeout, true);

                if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    strResponse = "Remove CRL Success";
                }
                else
                {

                    strResponse = "Error: " + errorCode.getErrorString(rt) + ".";
                }

            }

            return rt;
        }
        /// <summary>
        /// Fetches a fresh nonce into devicenonce. VP5350 calls device_getNonce with the serial
        /// number in the request; every other protocol sends command 01, subcommand 36 with no data
        /// and a 3000 ms timeout, and the serial is not sent.
        /// </summary>
        public static RETURN_CODE GetDeviceNonce(string _serialnum, ref byte[] devicenonce)
        {
            byte[] data = null;
            int timeout = 3000;
            RETURN_CODE rt;
    
            if (IDT_Device.getProtocolType() == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VP5350)
            {
                byte[] serialnum = new byte[130];
                Common.hexStringToString(_serialnum);
                // The request data is "IDTG" followed by the serial, passed through ASCIItoHex and
                // then through getByteArray.
                serialnum = Common.getByteArray((StringHelper.ASCIItoHex("IDTG" + _serialnum)));
                rt = IDT_Device.sharedController.device_getNonce(serialnum, ref devicenonce);

            }
            else
            {
                rt = IDT_Device.SharedController.device_sendVivoCommandP2_ext(Common.getByteArray("01")[0], Common.getByteArray("36")[0], data, ref devicenonce, timeout, true);
            }

            return rt;
        }
        /// <summary>
        /// Runs the same two paths as GetDeviceNonce, split by protocol in the same way.
        /// </summary>
        public static RETURN_CODE GetDeviceNonceSpectrumPro(string _serialnum, ref byte[] devicenonce)
        {
            byte[] data = null;
            int timeout = 3000;
            RETURN_CODE rt;
            if (IDT_Device.getProtocolType() == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VP5350)
            {
                byte[] serialnum = new byte[130];
                Common.hexStringToString(_serialnum);
                serialnum = Common.getByteArray((StringHelper.ASCIItoHex("IDTG" + _serialnum)));
                rt = IDT_Device.sharedController.device_getNonce(serialnum, ref devicenonce);
            }
            else
            {
                rt = IDT_Device.SharedController.device_sendVivoCommandP2_ext(Common.getByteArray("01")[0], Common.getByteArray("36")[0], data, ref devicenonce, timeout, true);
              
            }

            return rt;
        }
        

        /// <summary>
        /// Sends command 52, subcommand 36 with no data and a 3000 ms timeout on any protocol; the
        /// device call writes the nonce into devicenonce.
        /// </summary>
        public static RETURN_CODE SMFG_GetDeviceNonceIDG(string _serialnum, ref byte[] devicenonce)
        {
            byte[] data = null;
            int timeout = 3000;

            return IDT_Device.SharedController.device_sendVivoCommandP2_ext(Common.getByteArray("52")[0], Common.getByteArray("36")[0], data, ref devicenonce, timeout, true);
        }
        /// <summary>
        /// Calls device_getNonce with "IDTG" plus the serial as request data, without checking the
        /// protocol. The NGA branches of the master reset methods use it.
        /// </summary>
        public static RETURN_CODE SMFG_GetDeviceNonceNGA(string _serialnum, ref byte[] devicenonce)
        {
            byte[] data = new byte[50];
            Common.hexStringToString(_serialnum);
            data = Common.getByteArray(StringHelper.ASCIItoHex(("IDTG" + _serialnum)));
            return IDT_Device.sharedController.device_getNonce(data, ref devicenonce);
        }



        /// <summary>
        /// Signs and sends one command using a nonce the caller already has, and refuses unknown
        /// and VP5350 protocols with FAIL_RC. The signed text is the upper-case nonce hex, the
        /// serial as hex, the whole command and subcommand arrays as hex, then fileContent; only
        /// the first byte of each array is sent as the command and subcommand. dataTosign and
        /// signdata hand the signed text and the signature back to the caller.
        /// </summary>
        public static RETURN_CODE SMFG_SendCommandUsingNonce(byte[] commandbyte, byte[] subcommandbyte, byte[] noncebyte, string serialnum, string fileContent, ref string dataTosign, ref string signdata, ref string strResponse)
        {
            byte[] response = null;
            byte[] byteCommand = null;
            int timeout = 3000;
            RETURN_CODE rt;
            DEVICE_PROTOCOL_Types deviceType = IDT_Device.getProtocolType();

            if (deviceType == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_UNKNOWN || deviceType == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VP5350)
            {
                rt = RETURN_CODE.FAIL_RC;
            }
            else
            {
                string nonce = Common.getHexStringFromBytes(noncebyte).ToUpper();
                string serialnum0 = StringHelper.ASCIItoHex(serialnum);
                string cmd = Common.getHexStringFromBytes(commandbyte);
                string subcmd = Common.getHexStringFromBytes(subcommandbyte);

                // fileContent is appended as it stands and converted together with the rest by
                // getByteArray, so it has to be hex text like the other parts.
                dataTosign = (nonce + serialnum0 + Common.getHexStringFromBytes(commandbyte) + Common.getHexStringFromBytes(subcommandbyte) + fileContent);
                byte[] byteCommand49SignData = Common.getByteArray(dataTosign);

                // The signer is called with isTest false, and the serial goes to the signer as
                // well as into the signed text.
                rt = pki_SecureMFG(false, byteCommand49SignData, serialnum, ref signdata, ref strResponse);
                // A failed signing call stops the send as an empty signature does, so that no
                // earlier signature left in signdata goes to the device.
                if (rt != RETURN_CODE.PKI_SMFG_SUCCESS || string.IsNullOrEmpty(signdata))
                {
                    strResponse = "ERROR: No Data Obtained!";
                    return RETURN_CODE.PKI_SMFG_ERROR_DATA_BLANK;
                }

                // With no file, the command carries only the signature; otherwise the file comes
                // first and the signature second.
                string[] rki_params;
                if (string.IsNullOrEmpty(fileContent))
                {
                    rki_params = new string[1];
                    rki_params[0] = signdata;
                }
                else
                {
                    rki_params = new string[2];
                    rki_params[0] = fileContent;
                    rki_params[1] = signdata;
                }
                string tmpStrCommmand = "";
                RKIUtility.CommandHelper rki = new RKIUtility.CommandHelper();
                bool bR = rki.create_IDGCommandString(rki_params, ref tmpStrCommmand, ref strResponse);
                if (!bR)
                {
                    return RETURN_CODE.PKI_SMFG_ERROR_PREPARE_COMMAND_STRING;
                }
                byteCommand = Common.getByteArray(tmpStrCommmand);

                // The device reply lands in response and is dropped; the caller gets only the send
                // result.
                rt = IDT_Device.SharedController.device_sendVivoCommandP2_ext(Common.getByteArray(cmd)[0], Common.getByteArray(subcmd)[0], byteCommand, ref response, timeout, true);
            }
            return rt;
        }

		/// <summary>
		/// Runs the same sign-and-send flow as SMFG_SendCommandUsingNonce, but first fetches the
		/// nonce with GetDeviceNonce and returns that code if the fetch fails. The nonce request
		/// comes before the protocol gate, so a VP5350 or unknown-protocol device is still asked
		/// for a nonce before FAIL_RC is returned. Most of the *Nonce wrappers below pass command
		/// 21 and their subcommand through here.
		/// </summary>
		public static RETURN_CODE SMFG_SendCommandNonce(byte[] commandbyte, byte[] subcommandbyte, string serialnum, string fileContent, ref string dataTosign, ref string signdata, ref string strResponse)
        {
            byte[] response = null;
            byte[] byteCommand = null;
            int timeout = 3000;
            byte[] noncebyte = null;

            RETURN_CODE rt = GetDeviceNonce(serialnum, ref noncebyte);
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            DEVICE_PROTOCOL_Types deviceType = IDT_Device.getProtocolType();
            IDT_DEVICE_Types IDTType = IDT_Device.getDeviceType();
            if (deviceType == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_UNKNOWN || deviceType == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VP5350)
            {
                rt = RETURN_CODE.FAIL_RC;
            }
            else
            {
                // Only the first EasyTap type gets 6000 ms; EasyTap3 keeps 3000 ms.
                if (IDTType == IDT_DEVICE_Types.IDT_DEVICE_BT_EASYTAP)
                { 
                    timeout = 6000;
                }

                string nonce = Common.getHexStringFromBytes(noncebyte).ToUpper();
                string serialnum0 = StringHelper.ASCIItoHex(serialnum);
                string cmd = Common.getHexStringFromBytes(commandbyte);
                string subcmd = Common.getHexStringFromBytes(subcommandbyte);
                // Without a file the signed text ends at the subcommand; when a file is present it
                // is the last part.
                if (string.IsNullOrEmpty(fileContent))
                {
                    dataTosign = (nonce + serialnum0 + Common.getHexStringFromBytes(commandbyte) + Common.getHexStringFromBytes(subcommandbyte));
                }
                else
                {
                    dataTosign = (nonce + serialnum0 + Common.getHexStringFromBytes(commandbyte) + Common.getHexStringFromBytes(subcommandbyte) + fileContent);
                }

                byte[] byteCommand49SignData = Common.getByteArray(dataTosign);

                // The signer reports success as PKI_SMFG_SUCCESS. A failure and an empty signature
                // both return PKI_SMFG_ERROR_DATA_BLANK and overwrite any message the signer put
                // in strResponse.
                rt = pki_SecureMFG(false, byteCommand49SignData, serialnum, ref signdata, ref strResponse);
                if (rt != RETURN_CODE.PKI_SMFG_SUCCESS || string.IsNullOrEmpty(signdata))
                {
                    strResponse = "ERROR: No Data Obtained!";
                    return RETURN_CODE.PKI_SMFG_ERROR_DATA_BLANK;
                }

                string[] rki_params;
                if (string.IsNullOrEmpty(fileContent))
                {
                    rki_params = new string[1];
                    rki_params[0] = signdata;
                }
                else
                {
                    rki_params = new string[2];
                    rki_params[0] = fileContent;
                    rki_params[1] = signdata;
                }
                string tmpStrCommmand = "";
                RKIUtility.CommandHelper rki = new RKIUtility.CommandHelper();
                bool bR = rki.create_IDGCommandString(rki_params, ref tmpStrCommmand, ref strResponse);
                if (!bR)
                {
                    return RETURN_CODE.PKI_SMFG_ERROR_PREPARE_COMMAND_STRING;
                }
                byteCommand = Common.getByteArray(tmpStrCommmand);

                rt = IDT_Device.SharedController.device_sendVivoCommandP2_ext(Common.getByteArray(cmd)[0], Common.getByteArray(subcmd)[0], byteCommand, ref response, timeout, true);
            }
            return rt;
        }

        /// <summary>
        /// User-authenticated form of SMFG_SendCommandNonce: the signature comes from
        /// pki_SecureMFGWithUser with the caller's credentials and isTest flag, and the caller sets
        /// the device timeout. The nonce fetch and the protocol refusal work as in
        /// SMFG_SendCommandNonce.
        /// </summary>
        public static RETURN_CODE SMFG_SendCommandNonceWithUser(bool isTest, string username, string encryptedpwd, byte[] commandbyte, byte[] subcommandbyte, string serialnum, string fileContent, ref string dataTosign, ref string signdata, ref string strResponse,int timeout = 3000)
        {
            byte[] response = null;
            byte[] byteCommand = null;
            byte[] noncebyte = null;

            RETURN_CODE rt = GetDeviceNonce(serialnum, ref noncebyte);
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }
            DEVICE_PROTOCOL_Types deviceType = IDT_Device.getProtocolType();
            if (deviceType == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_UNKNOWN || deviceType == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VP5350)
            {
                rt = RETURN_CODE.FAIL_RC;
            }
            else
            {
                string nonce = Common.getHexStringFromBytes(noncebyte).ToUpper();
                string serialnum0 = StringHelper.ASCIItoHex(serialnum);
                string cmd = Common.getHexStringFromBytes(commandbyte);
                string subcmd = Common.getHexStringFromBytes(subcommandbyte);

                if (string.IsNullOrEmpty(fileContent))
                {
                    dataTosign = (nonce + serialnum0 + Common.getHexStringFromBytes(commandbyte) + Common.getHexStringFromBytes(subcommandbyte));
                }
                else
                {
                    dataTosign = (nonce + serialnum0 + Common.getHexStringFromBytes(commandbyte) + Common.getHexStringFromBytes(subcommandbyte) + fileContent);
                }

                byte[] byteCommand49SignData = Common.getByteArray(dataTosign);

                // Here the signer reports success as RETURN_CODE_DO_SUCCESS, and on failure its
                // own code is returned with "ERROR: " put before its message; only an empty
                // signature maps to PKI_SMFG_ERROR_DATA_BLANK.
                rt = pki_SecureMFGWithUser(isTest, username, encryptedpwd, byteCommand49SignData, serialnum, ref signdata, ref strResponse);
                if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    strResponse = "ERROR: " + strResponse;
                    return rt;
                }
                if (string.IsNullOrEmpty(signdata))
                {
                    strResponse = "ERROR: No Data Obtained!";
                    return RETURN_CODE.PKI_SMFG_ERROR_DATA_BLANK;
                }

                string[] rki_params;
                if (string.IsNullOrEmpty(fileContent))
                {
                    rki_params = new string[1];
                    rki_params[0] = signdata;
                }
                else
                {
                    rki_params = new string[2];
                    rki_params[0] = fileContent;
                    rki_params[1] = signdata;
                }
                string tmpStrCommmand = "";
                RKIUtility.CommandHelper rki = new RKIUtility.CommandHelper();
                bool bR = rki.create_IDGCommandString(rki_params, ref tmpStrCommmand, ref strResponse);
                if (!bR)
                {
                    return RETURN_CODE.PKI_SMFG_ERROR_PREPARE_COMMAND_STRING;
                }
                byteCommand = Common.getByteArray(tmpStrCommmand);

                rt = IDT_Device.SharedController.device_sendVivoCommandP2_ext(Common.getByteArray(cmd)[0], Common.getByteArray(subcmd)[0], byteCommand, ref response, timeout, true);
            }
            return rt;
        }


        /// <summary>
        /// Signs and sends a command that carries a validity window in place of a nonce. Only
        /// VP5350 proceeds, and every other protocol returns FAIL_RC before anything is signed. The
        /// signed text is the command hex, the subcommand hex, the two timestamps, then
        /// fileContent, with no serial in it; the serial goes only to the signer.
        /// </summary>
        public static RETURN_CODE SMFG_SendCommandTimestamp(byte[] commandbyte, byte[] subcommandbyte, string serialnum, string fileContent, ref string dataTosign, ref string signdata, ref string strResponse, int timeout = 3000)
        {

            byte[] response = null;
            byte[] byteCommand = null;


            if (IDT_Device.getProtocolType() != DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VP5350)
            {
                return RETURN_CODE.FAIL_RC;
            }


            RKIUtility.CommandHelper rki = new RKIUtility.CommandHelper();
            string timestamp = Utility.getStringTimeStamp(DateTime.UtcNow);

            //the amount of time the cert will be valid
            string timestampValid = Utility.getStringTimeStamp(DateTime.UtcNow.AddDays(365 * 2));

            // The end time is 730 days after now, one day short of two calendar years when a leap
            // day falls in between; the start and end are joined with no separator.
            string timestampString = timestamp + timestampValid;


            string cmd = Common.getHexStringFromBytes(commandbyte);
            string subcmd = Common.getHexStringFromBytes(subcommandbyte);




            dataTosign = Common.getHexStringFromBytes(commandbyte) + Common.getHexStringFromBytes(subcommandbyte) + timestampString + fileContent;

            byte[] byteCommand49SignData = Common.getByteArray(dataTosign);


            RETURN_CODE rt = pki_SecureMFG(false, byteCommand49SignData, serialnum, ref signdata, ref strResponse);
            if (rt != RETURN_CODE.PKI_SMFG_SUCCESS || string.IsNullOrEmpty(signdata))
            {
                strResponse = "ERROR: No Data Obtained!";

                return RETURN_CODE.PKI_SMFG_ERROR_DATA_BLANK;
            }

            // The command carries the timestamps first, then the file if there is one, then the
            // signature; with no file the array has two entries.
            string[] rki_params;
            if (string.IsNullOrEmpty(fileContent))
            {
                rki_params = new string[2];
                rki_params[0] = timestampString;
                rki_params[1] = signdata;
            }
            else
            {
                rki_params = new string[3];
                rki_params[0] = timestampString;
                rki_params[1] = fileContent;
                rki_params[2] = signdata;
            }
            string tmpStrCommmand = "";
            bool bR = rki.create_IDGCommandString(rki_params, ref tmpStrCommmand, ref strResponse);
            if (!bR)
            {
                return RETURN_CODE.PKI_SMFG_ERROR_PREPARE_COMMAND_STRING;
            }
            byteCommand = Common.getByteArray(tmpStrCommmand);

            // The caller's timeout goes to the device call, and the reply is dropped.
            rt = IDT_Device.SharedController.device_sendVivoCommandP2_ext(Common.getByteArray(cmd)[0], Common.getByteArray(subcmd)[0], byteCommand, ref response, timeout, true);

            return rt;
        }

        /// <summary>
        /// Sends a master reset through the nonce path with command 21 and subcommand 01. It lets
        /// in VP3300 and VP5350, but SMFG_SendCommandNonce refuses VP5350 after fetching a nonce,
        /// so only VP3300 reaches the device; any other protocol returns FAIL_RC without a device
        /// call.
        /// </summary>
        public static RETURN_CODE MasterReset(string serialnum, string fileContent, ref string dataTosign, ref string signdata, ref string strResponse)
        {
            DEVICE_PROTOCOL_Types deviceType = IDT_Device.getProtocolType();
            RETURN_CODE rt = RETURN_CODE.FAIL_RC;
            if (deviceType == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VP3300 || deviceType == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VP5350)
            {
                // Both arrays are two bytes with a zero second byte: both bytes go into the signed
                // text, while only the first is sent as the command or subcommand byte.
                byte[] commandbyte = new byte[2];
                commandbyte[0] = 0x21;
                byte[] subcommandbyte = new byte[2];
                subcommandbyte[0] = 0x01;
                rt = SMFG_SendCommandNonce(commandbyte, subcommandbyte, serialnum, fileContent, ref dataTosign, ref signdata, ref strResponse);
            }
            return rt;
        }
        /// <summary>
        /// Master reset with a signing user. VP3300 and VP5350 go through
        /// SMFG_SendCommandNonceWithUser, where VP5350 is refused after the nonce fetch. An unknown
        /// protocol sends one of two fixed commands chosen by device type, with no signing. NGA and
        /// imaging protocols build, sign and send their own command, and the first byte of the
        /// reply decides the result; other protocols return FAIL_RC.
        /// </summary>
        public static RETURN_CODE MasterResetWithUser(bool isTest, string username, string encryptedpwd, string serialnum, string fileContent, ref string dataTosign, ref string signdata, ref string strResponse)
        {
            DEVICE_PROTOCOL_Types deviceType = IDT_Device.getProtocolType();
            RETURN_CODE rt = RETURN_CODE.FAIL_RC;
            if (deviceType == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VP3300 || deviceType == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VP5350)
            {
                byte[] commandbyte = new byte[2];
                commandbyte[0] = 0x21;
                byte[] subcommandbyte = new byte[2];
                subcommandbyte[0] = 0x01;
                rt = SMFG_SendCommandNonceWithUser(isTest, username, encryptedpwd, commandbyte, subcommandbyte, serialnum, fileContent, ref dataTosign, ref signdata, ref strResponse);
            }
            else if (deviceType == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_UNKNOWN)
            {
                string deviceCMD = "";
                IDTechSDK.IDT_DEVICE_Types dtp = IDT_Device.getDeviceType();
                string commandstring = "9901000001024511B3BF25C43C3496F9FCEB6582D900FD13737614F9C30AEF8A51B4AD38C75ED3F9";
                // The four device types listed here get the second fixed command; every other type
                // keeps the first.
                if (dtp == IDT_DEVICE_Types.IDT_DEVICE_USB_SHUTTLE ||
                    dtp == IDT_DEVICE_Types.IDT_DEVICE_AUDIO_JACK ||
                    dtp == IDT_DEVICE_Types.IDT_DEVICE_KIOSK_IMAGE ||
                    dtp == IDT_DEVICE_Types.IDT_DEVICE_UNKNOWN)
                {
                    commandstring = "990100000102451400000000000002FAA5960080C73DD800060300010B49444720555344303031";
                }
                byte[] respDevice = null;
                // Sent through device_sendDataCommand with a 500 ms timeout; the reply is not
                // checked, so this branch returns only the send result.
                rt = IDT_Device.SharedController.device_sendDataCommand(commandstring, false, ref respDevice, 500, false, deviceCMD);

            }
            else if (deviceType == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA || deviceType == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IMAGING)
            {
                IDTechSDK.IDT_DEVICE_Types IDTType = IDT_Device.getDeviceType();
                RKIUtility.RKI rki = new RKIUtility.RKI();
                string commandstring = "1045";
                byte[] response = new byte[512];

                string nonce = "";
                // The nonce fetch comes first; if it fails, its code is returned and nothing is
                // signed or sent.
                rt = SMFG_GetDeviceNonceNGA(serialnum, ref response);
                if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    nonce = Common.getHexStringFromBytes(response).ToUpper();
                    string[] rki_params = null;
                    strResponse = "";
                    // createSignCommandString writes the command text for "1045" with "00" into
                    // dataTosign; the nonce hex and the serial hex are then put in front, and the
                    // whole text is upper-cased before signing.
                    bool bR = rki.createSignCommandString(rki_params, commandstring, "00", ref dataTosign);

                    string serialnum0 = StringHelper.ASCIItoHex(serialnum);
                    dataTosign = (nonce + serialnum0 + dataTosign);
                    dataTosign = dataTosign.ToUpper();
                    byte[] byteCommand49SignData = Common.getByteArray(dataTosign);
                    strResponse = strResponse + "49 SIGN DATA: ";
                    strResponse = strResponse + "0x" + dataTosign + "\r\n";

                    string _signdata = "";
                    string signResponse = "";
                    // The signer's message goes to signResponse and reaches strResponse only on
                    // failure; the signature goes to _signdata, not to the signdata parameter.
                    rt = PKIWeb.API.pki_SignMFGCommand_NGA_WithUser(isTest, username, encryptedpwd, serialnum, byteCommand49SignData, ref _signdata, ref signResponse);
                    strResponse = strResponse + "SIGNED DATA: ";
                    strResponse = strResponse + _signdata + "\r\n";

                    if (rt != RETURN_CODE.PKI_SMFG_SUCCESS)
                    {
                        strResponse = strResponse + "ERROR: pki_SignMFGCommand_NGA fail: " + signResponse + "\r\n";
                        return rt;
                    }

                    string tmpStrCommmand = "";
                    bR = rki.createSignCommandStringWithSignData(rki_params, commandstring, "00", ref tmpStrCommmand, _signdata);

                    byte[] byteCommand49 = Common.getByteArray(tmpStrCommmand);
                    int timeout = IDTechSDK.constants.defaultTimeout;
                    // Both EasyTap types get 6000 ms here; other types use the SDK default
                    // timeout.
                    if (IDTType == IDT_DEVICE_Types.IDT_DEVICE_BT_EASYTAP || IDTType == IDT_DEVICE_Types.IDT_DEVICE_BT_EASYTAP3)
                    {
                        timeout = 6000;
                    }
                    // byteCommand49 is passed by ref and replaced with the device reply, which the
                    // checks below read.
                    rt = IDT_Device.SharedController.device_sendDataCommand(tmpStrCommmand, false, ref byteCommand49, timeout, false, "");
                    // This replaces the log of signed text and signature built above with the
                    // reply in hex; error text is then appended to it.
                    strResponse = Common.getHexStringFromBytes(byteCommand49);
                    // A reply led by 0x56 counts as success. Any other reply is a failure: if it
                    // is exactly 128, 256 or 512 bytes and led by 0x80, bytes 1 and 2 give a
                    // big-endian code, such as 80 01 02 giving 0x0102; otherwise rt keeps the send
                    // result.
                    if (byteCommand49[0] != 0x56 || byteCommand49.Length < 0x2)
                    {
                        if (byteCommand49.Length == 0x80 || byteCommand49.Length == 0x100 || byteCommand49.Length == 0x200)
                        {
                            if (byteCommand49[0] == 0x80)
                            {
                                rt = (RETURN_CODE)((byteCommand49[1] << 8) + (byteCommand49[2]));
                            }
                        }
                        // The code is printed as at least two hex digits, followed by its text
                        // from errorCode.getErrorString.
                        strResponse = strResponse + "ERROR: device_sendDataCommand Master Reset " + String.Format("({0:X2})", (ushort)rt) + " " + errorCode.getErrorString(rt) + "\r\n";

                        return rt;
                    }
                    if (byteCommand49[0] != 0x56 || byteCommand49.Length < 0x2)
                    {
                        if (byteCommand49.Length == 0x80 || byteCommand49.Length == 0x100 || byteCommand49.Length == 200)
                        {
                            if (byteCommand49[0] == 0x80)
                            {
                                rt = (RETURN_CODE)((byteCommand49[1] << 8) + (byteCommand49[2]));
                            }
                        }
                        strResponse = strResponse + "ERROR : device_sendDataCommand Master Reset " + String.Format("({0:X2})", (ushort)rt) + " " + errorCode.getErrorString(rt) + "\r\n";

                        return RETURN_CODE.FAIL_RC;
                    }

                    return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
                }
            }
            // Reached when the protocol is refused, when the nonce fetch fails on NGA or imaging,
            // and after the VP3300, VP5350 and unknown-protocol branches.
            return rt;
        }

        /// <summary>
        /// Same NGA flow as the NGA branch of MasterResetWithUser, but signed without a user. The
        /// first EasyTap type also uses "1001" in place of "1045" and the longer timeout.
        /// </summary>
        public static RETURN_CODE MasterResetNGA(bool isTest, string serialnum, string fileContent, ref string dataTosign, ref string signdata, ref string strResponse)
        {
            DEVICE_PROTOCOL_Types deviceType = IDT_Device.getProtocolType();
            IDTechSDK.IDT_DEVICE_Types IDTType = IDT_Device.getDeviceType();
            string commandstring = "1045";
            if (IDTType == IDT_DEVICE_Types.IDT_DEVICE_BT_EASYTAP)
            {
                commandstring = "1001";
            }
            RETURN_CODE rt = RETURN_CODE.FAIL_RC;
            if (deviceType == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_NGA || deviceType == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IMAGING)
            {
                RKIUtility.RKI rki = new RKIUtility.RKI();

                byte[] response = new byte[512];

                string nonce = "";
                // As in MasterResetWithUser, a failed nonce fetch returns its code at once.
                rt = SMFG_GetDeviceNonceNGA(serialnum, ref response);
                if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    nonce = Common.getHexStringFromBytes(response).ToUpper();
                    string[] rki_params = null;
                    strResponse = "";
                    bool bR = rki.createSignCommandString(rki_params, commandstring, "00", ref dataTosign);

                    string serialnum0 = StringHelper.ASCIItoHex(serialnum);
                    dataTosign = (nonce + serialnum0 + dataTosign);
                    dataTosign = dataTosign.ToUpper();
                    byte[] byteCommand49SignData = Common.getByteArray(dataTosign);
                    strResponse = strResponse + "49 SIGN DATA: ";
                    strResponse = strResponse + "0x" + dataTosign + "\r\n";

                    string _signdata = "";
                    // Signed through pki_SignMFGCommand_NGA with the isTest flag and no user; this
                    // call returns no message text, so a failure logs only a fixed line.
                    rt = PKIWeb.API.pki_SignMFGCommand_NGA(isTest, serialnum, byteCommand49SignData, ref _signdata);
                    strResponse = strResponse + "SIGNED DATA: ";
                    strResponse = strResponse + _signdata + "\r\n";

                    if (rt != RETURN_CODE.PKI_SMFG_SUCCESS)
                    {
                        strResponse = strResponse + "ERROR: pki_SignMFGCommand_NGA fail\r\n";
                        return rt;
                    }

                    string tmpStrCommmand = "";
                    bR = rki.createSignCommandStringWithSignData(rki_params, commandstring, "00", ref tmpStrCommmand, _signdata);
                    // A 30-byte starting buffer, replaced by the device reply through ref.
                    byte[] byteCommand49 = new byte[30];

                    int timeout = IDTechSDK.constants.defaultTimeout;
                    if (IDTType == IDT_DEVICE_Types.IDT_DEVICE_BT_EASYTAP)
                    {
                        timeout = 6000;
                    }
                    rt = IDT_Device.SharedController.device_sendDataCommand(tmpStrCommmand, false, ref byteCommand49, timeout, false, "");
                    strResponse = Common.getHexStringFromBytes(byteCommand49);
                    // Same reply check as MasterResetWithUser: a first byte of 0x56 is success,
                    // and an error reply of exactly 128, 256 or 512 bytes led by 0x80 gives the
                    // code from bytes 1 and 2.
                    if (byteCommand49[0] != 0x56 || byteCommand49.Length < 0x2)
                    {
                        if (byteCommand49.Length == 0x80 || byteCommand49.Length == 0x100 || byteCommand49.Length == 0x200)
                        {
                            if (byteCommand49[0] == 0x80)
                            {
                                rt = (RETURN_CODE)((byteCommand49[1] << 8) + (byteCommand49[2]));
                            }
                        }
                        strResponse = strResponse + "ERROR: device_sendDataCommand Master Reset " + String.Format("({0:X2})", (ushort)rt) + " " + errorCode.getErrorString(rt) + "\r\n";

                        return rt;
                    }
                    if (byteCommand49[0] != 0x56 || byteCommand49.Length < 0x2)
                    {
                        if (byteCommand49.Length == 0x80 || byteCommand49.Length == 0x100 || byteCommand49.Length == 0x200)
                        {
                            if (byteCommand49[0] == 0x80)
                            {
                                rt = (RETURN_CODE)((byteCommand49[1] << 8) + (byteCommand49[2]));
                            }
                        }
                        strResponse = strResponse + "ERROR: device_sendDataCommand Master Reset " + String.Format("({0:X2})", (ushort)rt) + " " + errorCode.getErrorString(rt) + "\r\n";

                        return RETURN_CODE.FAIL_RC;
                    }

                    return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
                    }
            }
            return rt;
        }
        /// <summary>
        /// Sets the reader clock through the nonce path; VP5350 is refused, as the nonce path does.
        /// </summary>
        public static RETURN_CODE SetUTCNonce(string serialnum, string fileContent, ref string dataTosign, ref string signdata, ref string strResponse)
        {
            if (IDT_Device.getProtocolType() == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VP5350)
            {
                return RETURN_CODE.FAIL_RC;
            }

            // Command 21, subcommand 52. An unknown protocol passes the check above but is refused
            // inside SMFG_SendCommandNonce after a nonce request.
            byte[] commandbyte = new byte[2];
            commandbyte[0] = 0x21;

            byte[] subcommandbyte = new byte[2];
            subcommandbyte[0] = 0x52;
            return SMFG_SendCommandNonce(commandbyte, subcommandbyte, serialnum, fileContent, ref dataTosign, ref signdata, ref strResponse);
        }
        /// <summary>
        /// Loads a certificate through the nonce path with subcommand 50. VP3300 and VP5350 are let
        /// in, then VP5350 is refused in SMFG_SendCommandNonce, so only VP3300 sends.
        /// </summary>
        public static RETURN_CODE LoadCertificateNonce(string serialnum, string fileContent, ref string dataTosign, ref string signdata, ref string strResponse)
        {
            RETURN_CODE rt = RETURN_CODE.FAIL_RC;
            DEVICE_PROTOCOL_Types deviceType = IDT_Device.getProtocolType();
            if (deviceType == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VP3300 || deviceType == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VP5350)
            {
                byte[] commandbyte = new byte[2];
                commandbyte[0] = 0x21;

                byte[] subcommandbyte = new byte[2];
                subcommandbyte[0] = 0x50;
                rt = SMFG_SendCommandNonce(commandbyte, subcommandbyte, serialnum, fileContent, ref dataTosign, ref signdata, ref strResponse);
            }
            return rt;
        }

        /// <summary>
        /// User-signed form of LoadCertificateNonce, with the same subcommand 50 and the same gate;
        /// VP5350 is refused inside SMFG_SendCommandNonceWithUser after its nonce fetch.
        /// </summary>
        public static RETURN_CODE LoadCertificateNonce_WithUser(bool isTest, string username, string encryptedpwd, string serialnum, string fileContent, ref string dataTosign, ref string signdata, ref string strResponse, int timeout = 3000)
        {
            RETURN_CODE rt = RETURN_CODE.FAIL_RC;
            DEVICE_PROTOCOL_Types deviceType = IDT_Device.getProtocolType();
            if (deviceType == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VP3300 || deviceType == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VP5350)
            {
                byte[] commandbyte = new byte[2];
                commandbyte[0] = 0x21;

                byte[] subcommandbyte = new byte[2];
                subcommandbyte[0] = 0x50;
                rt = SMFG_SendCommandNonceWithUser(isTest, username, encryptedpwd, commandbyte, subcommandbyte, serialnum, fileContent, ref dataTosign, ref signdata, ref strResponse);
            }
            return rt;
        }

        /// <summary>
        /// Runs on every protocol except an unknown protocol and VP5350.
        /// </summary>
        public static RETURN_CODE DeleteCertNonce(string serialnum, string fileContent, ref string dataTosign, ref string signdata, ref string strResponse)
        {
            RETURN_CODE rt;
            DEVICE_PROTOCOL_Types deviceType = IDT_Device.getProtocolType();
            if (deviceType == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_UNKNOWN || deviceType == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VP5350)
            {
                rt = RETURN_CODE.FAIL_RC;
            }
            else
            {
                // Command 21, subcommand 55, sent through the nonce path, whose own refusal
                // matches this gate.
                byte[] commandbyte = new byte[2];
                commandbyte[0] = 0x21;

                byte[] subcommandbyte = new byte[2];
                subcommandbyte[0] = 0x55;
                rt = SMFG_SendCommandNonce(commandbyte, subcommandbyte, serialnum, fileContent, ref dataTosign, ref signdata, ref strResponse);
            }
            return rt;
        }
        /// <summary>
        /// Sets a CRL through the nonce path with subcommand 53. Only VP5350 is refused here; an
        /// unknown protocol goes on and is refused inside SMFG_SendCommandNonce after the nonce
        /// request.
        /// </summary>
        public static RETURN_CODE SetCRLNonce(string serialnum, string fileContent, ref string dataTosign, ref string signdata, ref string strResponse)
        {
            RETURN_CODE rt = RETURN_CODE.FAIL_RC;
            if (IDT_Device.getProtocolType() == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VP5350)
            {
                rt = RETURN_CODE.FAIL_RC;
            }
            else
            {
                byte[] commandbyte = new byte[2];
                commandbyte[0] = 0x21;

                byte[] subcommandbyte = new byte[2];
                subcommandbyte[0] = 0x53;
                rt = SMFG_SendCommandNonce(commandbyte, subcommandbyte, serialnum, fileContent, ref dataTosign, ref signdata, ref strResponse);
            }
            return rt;
        }
        /// <summary>
        /// Deletes keys. VP5350 builds, signs and sends its own framed command for code 01/3D
        /// through IDTechComm.sendCommand. Other protocols use the nonce path with command 21 and
        /// subcommand 56, which refuses an unknown protocol itself.
        /// </summary>
        public static RETURN_CODE DeleteKeys(string serialnum, string fileContent, ref string dataTosign, ref string signdata, ref string strResponse)
        {
            RETURN_CODE rt;
            byte[] nonce = null;

            if (IDT_Device.getProtocolType() == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VP5350)
            {

                RKIUtility.RKI rki = new RKIUtility.RKI();
                // A failed nonce fetch returns its code before anything is signed.
                rt = GetDeviceNonce(serialnum, ref nonce);
                if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    return rt;
                }
                string nonce1 = Common.getHexStringFromBytes(nonce).ToUpper();

                string[] rki_params = null;

                bool bR = rki.createSignCommandString(rki_params, "01", "3D", ref dataTosign);

                string serialnum0 = StringHelper.ASCIItoHex(serialnum);


                // The signed text is the upper-case nonce hex, then the serial hex, then the
                // command text from createSignCommandString, all upper-cased.
                dataTosign = (nonce1 + serialnum0 + dataTosign);
                dataTosign = dataTosign.ToUpper();
                byte[] byteCommand49SignData = Common.getByteArray(dataTosign);

                string _signdata = "";
                // The signature stays in the local _signdata, so the signdata parameter is not
                // filled on this path; any signer code other than RETURN_CODE_DO_SUCCESS returns
                // at once.
                rt = pki_SecureMFG(false, byteCommand49SignData, serialnum, ref _signdata, ref strResponse);

                if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    return rt;
                }

                string tmpStrCommmand = "";


                rki.createSignCommandStringWithSignData(rki_params, "01", "3D", ref tmpStrCommmand, _signdata);

                byte[] byteCommand49 = new byte[30];
                byte[] byteCommand49IDTG = Common.getByteArray(tmpStrCommmand);
                int timeout = 3000;
                // A 3000 ms send; the reply replaces the 30-byte buffer through ref.
                rt = IDTechSDK.IDTechComm.sendCommand(byteCommand49IDTG, ref byteCommand49, true, timeout);
                strResponse = Common.getHexStringFromBytes(byteCommand49);
                // A reply led by 0x82 is success, and the method then returns the send result. Any
                // other first byte is a failure, and the big-endian code from bytes 1 and 2 is
                // used when the reply is exactly 128, 256 or 512 bytes and led by 0x80.
                if (byteCommand49[0] != 0x82 || byteCommand49.Length < 0x2)
                {

                    if (byteCommand49.Length == 0x80 || byteCommand49.Length == 0x100 || byteCommand49.Length == 512)
                    {
                        if (byteCommand49[0] == 0x80)
                        {
                            rt = (RETURN_CODE)((byteCommand49[1] << 8) + (byteCommand49[2]));
                        }

                    }

                    strResponse = strResponse + "ERROR:  device_sendDataCommand Delete Keys " + String.Format("({0:X2})", (ushort)rt) + " " + errorCode.getErrorString(rt) + "\r\n";

                    return rt;

                }

            }
            else
            {
                byte[] commandbyte = new byte[2];
                commandbyte[0] = 0x21;

                byte[] subcommandbyte = new byte[2];
                subcommandbyte[0] = 0x56;
                rt = SMFG_SendCommandNonce(commandbyte, subcommandbyte, serialnum, fileContent, ref dataTosign, ref signdata, ref strResponse);

            }

            return rt;


        }

        /// <summary>
        /// Sets parameters through the nonce path with command 21 and subcommand 57; unknown and
        /// VP5350 protocols get FAIL_RC before any nonce request.
        /// </summary>
        public static RETURN_CODE SetParameterNonce(string serialnum, string fileContent, ref string dataTosign, ref string signdata, ref string strResponse)
        {
            RETURN_CODE rt;
            DEVICE_PROTOCOL_Types deviceType = IDT_Device.getProtocolType();
            if (deviceType == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_UNKNOWN || deviceType == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VP5350)
            {
                rt = RETURN_CODE.FAIL_RC;
            }
            else
            {
                byte[] commandbyte = new byte[2];
                commandbyte[0] = 0x21;

                byte[] subcommandbyte = new byte[2];
                subcommandbyte[0] = 0x57;
                rt = SMFG_SendCommandNonce(commandbyte, subcommandbyte, serialnum, fileContent, ref dataTosign, ref signdata, ref strResponse);
            }
            return rt;
        }
        /// <summary>
        /// Sets a whitelist through the nonce path with subcommand 58, behind the same gate as
        /// SetParameterNonce.
        /// </summary>
        public static RETURN_CODE SetWhiteListNonce(string serialnum, string fileContent, ref string dataTosign, ref string signdata, ref string strResponse)
        {
            RETURN_CODE rt;
            DEVICE_PROTOCOL_Types deviceType = IDT_Device.getProtocolType();
            if (deviceType == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_UNKNOWN || deviceType == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VP5350)
            {
                rt = RETURN_CODE.FAIL_RC;
            }
            else
            {
                byte[] commandbyte = new byte[2];
                commandbyte[0] = 0x21;

                byte[] subcommandbyte = new byte[2];
                subcommandbyte[0] = 0x58;
                rt = SMFG_SendCommandNonce(commandbyte, subcommandbyte, serialnum, fileContent, ref dataTosign, ref signdata, ref strResponse);
            }
            return rt;
        }

        /// <summary>
        /// Clears the whitelist through the nonce path with subcommand 59, behind the same gate as
        /// SetParameterNonce.
        /// </summary>
        public static RETURN_CODE ClearWhitelistNonce(string serialnum, string fileContent, ref string dataTosign, ref string signdata, ref string strResponse)
        {
            RETURN_CODE rt;
            DEVICE_PROTOCOL_Types deviceType = IDT_Device.getProtocolType();
            if (deviceType == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_UNKNOWN || deviceType == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VP5350)
            {
                rt = RETURN_CODE.FAIL_RC;
            }
            else
            {
                byte[] commandbyte = new byte[2];
                commandbyte[0] = 0x21;

                byte[] subcommandbyte = new byte[2];
                subcommandbyte[0] = 0x59;
                rt = SMFG_SendCommandNonce(commandbyte, subcommandbyte, serialnum, fileContent, ref dataTosign, ref signdata, ref strResponse);
            }
            return rt;
        }
        /// <summary>
        /// Refuses an unknown protocol and VP3300. SMFG_SendCommandTimestamp itself then refuses every
        /// protocol except VP5350, so in effect only VP5350 proceeds.
        /// </summary>
        public static RETURN_CODE SetWhiteListTimeStamp(string serialnum, string fileContent, ref string dataTosign, ref string signdata, ref string strResponse)
        {
            RETURN_CODE rt;
            DEVICE_PROTOCOL_Types deviceType = IDT_Device.getProtocolType();
            if (deviceType == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_UNKNOWN || deviceType == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VP3300)
            {
                rt = RETURN_CODE.FAIL_RC;
            }
            else
            {
                byte[] commandbyte = new byte[2];
                commandbyte[0] = 0x21;

                byte[] subcommandbyte = new byte[2];
                subcommandbyte[0] = 0x58;
                // Uses the same subcommand 58 as SetWhiteListNonce, but with timestamps in place
                // of a nonce and a 6000 ms device timeout.
                rt = SMFG_SendCommandTimestamp(commandbyte, subcommandbyte, serialnum, fileContent, ref dataTosign, ref signdata, ref strResponse, 6000);
            }
            return rt;
        }

        /// <summary>
        /// Loads a certificate with a validity window. VP5350 builds its own framed command for
        /// code 01/35 that carries the two dates and the file, signs it, and sends it with 3000 ms.
        /// Any other protocol goes to SMFG_SendCommandTimestamp with subcommand 5A, which returns
        /// FAIL_RC unless the protocol is VP5350, so that branch sends nothing as long as the
        /// protocol stays the same between the two checks.
        /// </summary>
        public static RETURN_CODE LoadCertificateTimestamp(string serialnum, string fileContent, ref string dataTosign, ref string signdata, ref string strResponse)
        {
            RETURN_CODE rt = RETURN_CODE.FAIL_RC;

            if (IDT_Device.getProtocolType() == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VP5350)
            {
                RKIUtility.RKI rki = new RKIUtility.RKI();
                string timestamp = Utility.getStringDate_NGA(DateTime.UtcNow);
                //the amount of time the cert will be valid
                string timestampValid = Utility.getStringDate_NGA(DateTime.UtcNow.AddDays(365 * 2));

                // The dates come from getStringDate_NGA, not from getStringTimeStamp as in
                // SMFG_SendCommandTimestamp, and the end is 730 days after now.
                string times = timestamp + timestampValid;
                string[] rki_params = new string[2];
                rki_params[0] = times;
                rki_params[1] = fileContent;
                // The dates and the file sit inside the command text itself, and no nonce or
                // serial is put in front, so the signed text is just this command.
                bool bR = rki.createSignCommandString(rki_params, "01", "35", ref dataTosign);

                byte[] byteCommand49SignData = Common.getByteArray(dataTosign);

                // signdata is filled here and then built into the command; any signer code other
                // than RETURN_CODE_DO_SUCCESS returns at once.
                rt = pki_SecureMFG(false, byteCommand49SignData, serialnum, ref signdata, ref strResponse);
                if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    return rt;
                }
                string tmpStrCommmand = "";
                bR = rki.createSignCommandStringWithSignData(rki_params, "01", "35", ref tmpStrCommmand, signdata);

                byte[] byteCommand49 = new byte[30];
                byte[] byteCommand49IDTG = Common.getByteArray(tmpStrCommmand);
                int timeout = 3000;
                rt = IDTechSDK.IDTechComm.sendCommand(byteCommand49IDTG, ref byteCommand49, true, timeout);
                strResponse = Common.getHexStringFromBytes(byteCommand49);
                // Same check as DeleteKeys: a first byte of 0x82 is success, and an exactly 128,
                // 256 or 512-byte reply led by 0x80 gives the code from bytes 1 and 2.
                if (byteCommand49[0] != 0x82 || byteCommand49.Length < 0x2)
                {

                    if (byteCommand49.Length == 0x80 || byteCommand49.Length == 0x100 || byteCommand49.Length == 512)
                    {
                        if (byteCommand49[0] == 0x80)
                        {
                            rt = (RETURN_CODE)((byteCommand49[1] << 8) + (byteCommand49[2]));
                        }

                    }
                    // The message starts with the enum name of rt and the reply hex, then the
                    // formatted code and its text.
                    strResponse = "ERROR: " + rt + " - " + strResponse;
                    strResponse = strResponse + "ERROR: device_sendDataCommand Load Certificate " + String.Format("({0:X2})", (ushort)rt) + " " + errorCode.getErrorString(rt) + "\r\n";

                    return rt;

                }
            }
            else
            {
                byte[] commandbyte = new byte[2];
                commandbyte[0] = 0x21;

                byte[] subcommandbyte = new byte[2];
                subcommandbyte[0] = 0x5A;
                rt = SMFG_SendCommandTimestamp(commandbyte, subcommandbyte, serialnum, fileContent, ref dataTosign, ref signdata, ref strResponse, 6000);
            }
            return rt;

        }

        /// <summary>
        /// User-signed form of LoadCertificateTimestamp. On VP5350 the signature comes from
        /// pki_SignMFGCommand_NGA_WithUser and the send uses the caller's timeout. Other protocols
        /// pass the timeout on to SMFG_SendCommandTimestamp, which refuses them unless the protocol
        /// is VP5350.
        /// </summary>
        public static RETURN_CODE LoadCertificateTimestamp_WithUser(bool isTest, string username, string encryptedpwd, string serialnum, string fileContent, ref string dataTosign, ref string signdata, ref string strResponse, int timeout = 3000)
        {
            RETURN_CODE rt = RETURN_CODE.FAIL_RC;
            if (IDT_Device.getProtocolType() == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VP5350)
            {
                RKIUtility.RKI rki = new RKIUtility.RKI();
                string timestamp = Utility.getStringDate_NGA(DateTime.UtcNow);
                //the amount of time the cert will be valid
                string timestampValid = Utility.getStringDate_NGA(DateTime.UtcNow.AddDays(365 * 2));

                string times = timestamp + timestampValid;
                string[] rki_params = new string[2];
                rki_params[0] = times;
                rki_params[1] = fileContent;
                bool bR = rki.createSignCommandString(rki_params, "01", "35", ref dataTosign);

                byte[] byteCommand49SignData = Common.getByteArray(dataTosign);

                // The signer is called directly, not through pki_SecureMFGWithUser, so an
                // exception from it is not caught here and leaves the method; its message goes
                // straight into strResponse.
                rt = PKIWeb.API.pki_SignMFGCommand_NGA_WithUser(isTest, username, encryptedpwd, serialnum, byteCommand49SignData, ref signdata, ref strResponse);
                if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    return rt;
                }
                string tmpStrCommmand = "";
                bR = rki.createSignCommandStringWithSignData(rki_params, "01", "35", ref tmpStrCommmand, signdata);

                byte[] byteCommand49 = new byte[30];
                byte[] byteCommand49IDTG = Common.getByteArray(tmpStrCommmand);


                // The caller's timeout is used here, 3000 ms by default.
                rt = IDTechSDK.IDTechComm.sendCommand(byteCommand49IDTG, ref byteCommand49, true, timeout);
                strResponse = Common.getHexStringFromBytes(byteCommand49);
                if (byteCommand49[0] != 0x82 || byteCommand49.Length < 0x2)
                {

                    if (byteCommand49.Length == 0x80 || byteCommand49.Length == 0x100 || byteCommand49.Length == 512)
                    {
                        if (byteCommand49[0] == 0x80)
                        {
                            rt = (RETURN_CODE)((byteCommand49[1] << 8) + (byteCommand49[2]));
                        }

                    }
                    strResponse = "ERROR: " + rt + " - " + strResponse;
                    strResponse = strResponse + "ERROR: device_sendDataCommand Load Certificate " + String.Format("({0:X2})", (ushort)rt) + " " + errorCode.getErrorString(rt) + "\r\n";

                    return rt;

                }
            }
            else
            {
                byte[] commandbyte = new byte[2];
                commandbyte[0] = 0x21;

                byte[] subcommandbyte = new byte[2];
                subcommandbyte[0] = 0x5A;
                rt = SMFG_SendCommandTimestamp(commandbyte, subcommandbyte, serialnum, fileContent, ref dataTosign, ref signdata, ref strResponse, timeout);
            }
            return rt;

        }

        /// <summary>
        /// Sends "0520" on VP3300 and VP5350 through RunDeviceSendCommand. The reply is dropped,
        /// and only the boolean result chooses between RETURN_CODE_DO_SUCCESS and FAIL_RC. Other
        /// protocols get FAIL_RC, and strResponse changes only when the send fails.
        /// </summary>
        public static RETURN_CODE StartSecureTask(ref string strResponse)
        {
            RETURN_CODE rt = RETURN_CODE.FAIL_RC;
            DEVICE_PROTOCOL_Types deviceType = IDT_Device.getProtocolType();
            byte[] response1 = null;
            String cmdString = "0520";
            if (deviceType == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VP3300 || deviceType == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VP5350)
            {
                rt = RETURN_CODE.FAIL_RC;
                if (RunDeviceSendCommand(cmdString, ref response1, ref strResponse))
                {
                    rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
                }
            }
            return rt;
        }
        /// <summary>
        /// Reads a CA certificate on VP5350 with raw command "8100" and the caller's timeout; data
        /// receives the reply through ref. Other protocols return FAIL_RC and leave data and
        /// strResponse as they were.
        /// </summary>
        public static RETURN_CODE GetCACert(int timeout, ref byte[] data, ref string strResponse)
        {
            RETURN_CODE rt = RETURN_CODE.FAIL_RC;
            DEVICE_PROTOCOL_Types pType = IDT_Device.getProtocolType();

            if (pType == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VP5350)
            {
                string cmd = "8100";
                rt = IDTechSDK.IDTechComm.sendCommand(Common.getByteArray(cmd), ref data, true, timeout);

                strResponse = "Get CA Certificate: " + cmd + "\r\n";
                strResponse = strResponse + "Response: " + System.Text.Encoding.UTF8.GetString(data);

                // A reply led by 0x82 is success and returns the send result. Otherwise
                // strResponse is rebuilt with a trailing line break and the error code, which is
                // taken from bytes 1 and 2 when the reply is exactly 128, 256 or 512 bytes and led
                // by 0x80.
                if (data[0] != 0x82 || data.Length < 0x2)
                {
                    if (data.Length == 0x80 || data.Length == 0x100 || data.Length == 0x200)
                    {
                        if (data[0] == 0x80)
                        {
                            rt = (RETURN_CODE)((data[1] << 8) + (data[2]));
                        }
                    }
                    strResponse = "Get CA Certificate: " + cmd + "\r\n";
                    strResponse = strResponse + "Response: " + System.Text.Encoding.UTF8.GetString(data) + "\r\n";
                    strResponse = strResponse + "ERROR: Get CA Certificate " + String.Format("({0:X2})", (ushort)rt) + " " + errorCode.getErrorString(rt) + "\r\n";
                    return rt;
                }
            }
            return rt;
        }
        /// <summary>
        /// Same as GetCACert, but with raw command "8101" and "Sub-CA" in the messages.
        /// </summary>
        public static RETURN_CODE GetSubCACert(int timeout, ref byte[] data, ref string strResponse)
        {
            RETURN_CODE rt = RETURN_CODE.FAIL_RC;
            DEVICE_PROTOCOL_Types pType = IDT_Device.getProtocolType();
            if (pType == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VP5350)
            {
                string cmd = "8101";
                rt = IDTechSDK.IDTechComm.sendCommand(Common.getByteArray(cmd), ref data, true, timeout);

                strResponse = "Get Sub-CA Certificate: " + cmd + "\r\n";
                strResponse = strResponse + "Response: " + System.Text.Encoding.UTF8.GetString(data);

                if (data[0] != 0x82 || data.Length < 0x2)
                {
                    if (data.Length == 0x80 || data.Length == 0x100 || data.Length == 0x200)
                    {
                        if (data[0] == 0x80)
                        {
                            rt = (RETURN_CODE)((data[1] << 8) + (data[2]));
                        }
                    }
                    strResponse = "Get Sub-CA Certificate: " + cmd + "\r\n";
                    strResponse = strResponse + "Response: " + System.Text.Encoding.UTF8.GetString(data) + "\r\n";
                    strResponse = strResponse + "ERROR: Get Sub-CA Certificate " + String.Format("({0:X2})", (ushort)rt) + " " + errorCode.getErrorString(rt) + "\r\n";
                    return rt;
                }
            }
            return rt;
        }
        /// <summary>
        /// Sends a hex command string through device_sendDataCommand_ext with a 3000 ms timeout and
        /// returns true only on RETURN_CODE_DO_SUCCESS. response receives the reply through ref,
        /// and strResponse is written only on failure, with the code in hex and its text.
        /// </summary>
        public static Boolean RunDeviceSendCommand(string hexString, ref byte[] response, ref string strResponse)
        {
            Boolean retVal = false;
            RETURN_CODE rc;
            int timeout = 3000;
            rc = IDT_Device.SharedController.device_sendDataCommand_ext(hexString, true, ref response, timeout, true);

            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                strResponse = "ERROR: device_sendDataCommand_ext " + String.Format("({0:X2})", (ushort)rc) + " " + errorCode.getErrorString(rc) + "\r\n";
                return retVal;
            }
            retVal = true;
            return retVal;
        }
        /// <summary>
        /// Gets a signature for commandToSign from PKIWeb.API.pki_SignMFGCommand_NGA, which writes
        /// it into _signdata. An empty array returns PKI_SMFG_ERROR_DATA_BLANK without calling the
        /// signer. Any exception, including the NullReferenceException from a null array, is
        /// caught: its message goes into response and CLR_ROUTINE_CA_SET_TIME_FAIL is returned.
        /// Otherwise response is not written.
        /// </summary>
        public static RETURN_CODE pki_SecureMFG(bool isTest, byte[] commandToSign, string serialnum, ref string _signdata, ref string response)
        {
            RETURN_CODE rt = RETURN_CODE.FAIL_RC;
            try
            {
                if (commandToSign.Length == 0)
                {
                    rt = RETURN_CODE.PKI_SMFG_ERROR_DATA_BLANK;
                }
                else
                {
                    rt = PKIWeb.API.pki_SignMFGCommand_NGA(isTest, serialnum, commandToSign, ref _signdata);
                }
            }
            catch (Exception ex)
            {
                response = "ERROR: " + ex.Message.ToString();
                rt = RETURN_CODE.CLR_ROUTINE_CA_SET_TIME_FAIL;
            }

            return rt;
        }
        /// <summary>
        /// Uses the same empty-array guard and exception handling as pki_SecureMFG, but signs with
        /// the caller's username and encrypted password and passes response on to the signer, so
        /// the signer's message reaches the caller.
        /// </summary>
        public static RETURN_CODE pki_SecureMFGWithUser(bool isTest, string username, string encryptedpwd, byte[] commandToSign, string serialnum, ref string _signdata, ref string response)
        {
            RETURN_CODE rt = RETURN_CODE.FAIL_RC;
            try
            {
                if (commandToSign.Length == 0)
                {
                    rt = RETURN_CODE.PKI_SMFG_ERROR_DATA_BLANK;
                }
                else
                {
                    rt = PKIWeb.API.pki_SignMFGCommand_NGA_WithUser(isTest, username, encryptedpwd, serialnum, commandToSign, ref _signdata, ref response);
                }
            }
            catch (Exception ex)
            {
                response = "ERROR: " + ex.Message.ToString();
                rt = RETURN_CODE.CLR_ROUTINE_CA_SET_TIME_FAIL;
            }

            return rt;
        }
    }
}
