/*
 * Static helpers that send manufacturing and security-setup commands to a card reader through the
 * IDTechSDK library. Each call reads the protocol type from IDT_Device, and sometimes the device
 * type, to pick a transport. One path sends a one-byte command and subcommand with a data payload
 * through SharedController.device_sendVivoCommandP2_ext. The other builds a framed command and
 * sends it through IDTechComm.sendCommand or device_sendDataCommand_ext. Several of these senders
 * first set the static IDTechComm.calcNextITP and calcNextNGA flags, and framed replies are judged
 * by a status byte at index 4 and turned into a RETURN_CODE. The security-activation methods cut
 * length-prefixed certificate blocks out of the reply, and the public wrappers hand the framed
 * cases to the helpers at the end of the class.
 */
using System;
using IDTechSDK;
using System.Linq;


namespace SelnoLor
{
   public  class UMFG
    {
        /// <summary>
        /// The class declares no fields and every member is static, so an instance carries no state
        /// and the constructor does nothing.
        /// </summary>
        public UMFG()
        { }

       /// <summary>
       /// Sends the master-reset subcommand with the caller's data, but only for the
       /// DEVICE_PROTOCOL_VP3300 or DEVICE_PROTOCOL_VPMC protocol types. Any other protocol returns
       /// RETURN_CODE_DO_FAIL without sending anything. The device's reply lands in a local buffer
       /// and is not returned.
       /// </summary>
       public static RETURN_CODE  SMFG_MasterReset(byte[] data)
        {
           byte[] response = null;
           int timeout = 5430;
           RETURN_CODE rtnRet = RETURN_CODE.RETURN_CODE_DO_FAIL;
           
         DEVICE_PROTOCOL_Types devProtocol =  IDT_Device.getProtocolType();
           // Resetting to DO_FAIL means an unsupported protocol skips the if block and returns
           // this value unchanged.
           rtnRet =RETURN_CODE.RETURN_CODE_DO_FAIL;
           if (devProtocol == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VP3300 ||
               devProtocol == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VPMC)
           {
               // Common.getByteArray converts each definition, and only element [0] of the result
               // is used, so each of command and subcommand is exactly one byte. The last two
               // arguments turn off MAC calculation and pass an empty string.
               rtnRet = IDT_Device.SharedController.device_sendVivoCommandP2_ext(Common.getByteArray(SPIMFGDefs.SPI_Command_MFG_CMD3)[0],
                      Common.getByteArray(SPIMFGDefs.SPI_SubCommand_Master_Reset)[0], data, ref response, timeout, false,"");
           }
            return rtnRet;
        }

        /// <summary>
        /// Resets the device by one of two routes. The DEVICE_PROTOCOL_VP3300 protocol goes through
        /// UMFG_DeviceResetNGA, which builds its own framed command and picks its own timeout.
        /// Every other protocol sends the management reset subcommand with a null payload through
        /// the vivo P2 sender.
        /// </summary>
        public static  RETURN_CODE DeviceReset(byte[] data)
        {
            byte[] response = null ;
            byte[] commandData = null;
            int timeout =5458;
            RETURN_CODE rtnRet;
            string rspRet = "";
            string commandStr = "";

            DEVICE_PROTOCOL_Types devProtocol = IDT_Device.getProtocolType();
            rtnRet = RETURN_CODE.RETURN_CODE_DO_FAIL;
            if (devProtocol == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VP3300)
            {
                timeout = 2470;;
                // The response and command strings that UMFG_DeviceResetNGA writes back through
                // ref end up in locals and are not returned to the caller.
                rtnRet = UMFG_DeviceResetNGA(ref rspRet, ref commandStr);
            }
            else
            {
                // MAC calculation for this send is turned on or off by whether
                // MPISecurityDefs.CALCULATE_MAC is nonzero.
                rtnRet = IDT_Device.SharedController.device_sendVivoCommandP2_ext(Common.getByteArray(SPIMFGDefs.ITP_Command_Management)[0],
                      Common.getByteArray(MPISecurityDefs.ITP_SubCommand_ResetDevice)[0], commandData, ref response, timeout, MPISecurityDefs.CALCULATE_MAC != 0,"");
            }
            return rtnRet;

        }
        /// <summary>
        /// Same routing as DeviceReset. The caller's timeout, 5000 by default, reaches the device
        /// only on the non-VP3300 path, because the VP3300 path calls UMFG_DeviceResetNGA, which
        /// sets its own send timeout.
        /// </summary>
        public static RETURN_CODE DeviceResetWithTimeout(byte[] data,int timeout=5000)
        {
            byte[] response = null;
            byte[] commandData = null;
            RETURN_CODE rtnRet;
            string rspRet = "";
            string commandStr = "";

            DEVICE_PROTOCOL_Types devProtocol = IDT_Device.getProtocolType();

            rtnRet = RETURN_CODE.RETURN_CODE_DO_FAIL;
            if (devProtocol == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VP3300)
            {
                timeout = 2470;
                rtnRet = UMFG_DeviceResetNGA(ref rspRet, ref commandStr);
            }
            else
            {
                rtnRet = IDT_Device.SharedController.device_sendVivoCommandP2_ext(Common.getByteArray(SPIMFGDefs.ITP_Command_Management)[0],
                      Common.getByteArray(MPISecurityDefs.ITP_SubCommand_ResetDevice)[0], commandData, ref response, timeout, MPISecurityDefs.CALCULATE_MAC != 0, "");
            }
            return rtnRet;

            
        }

        /// <summary>
        /// Builds a P2 frame with Common.grsiP2Command from the first byte of each of the command
        /// and subcommand strings, then sends it through IDTechComm.sendCommand. The device's reply
        /// is returned through the ref data argument. MAC handling follows
        /// IDT_Device.NGA_getCalcNextMACSetting. SetRTCWithTimeout uses this method for the
        /// Vanguard device type.
        /// </summary>
        public static RETURN_CODE SendCommand_SecureKey(string strCommand,string strSubCommand,ref byte[] data,int timeout)
        {
            RETURN_CODE rtData=0;
            byte[] tx_message = new byte[128];
            tx_message = Common.grsiP2Command(Common.getByteArray(strCommand)[0], Common.getByteArray(strSubCommand)[0]);
            // A built frame shorter than 5 bytes is rejected with DO_FAIL before any I/O takes
            // place.
            if (tx_message.Length <5)
            {
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            }
            rtData = RETURN_CODE.RETURN_CODE_DO_FAIL;

            // A positive timeout picks the sendCommand overload that takes a timeout. Zero or a
            // negative value picks the overload without one, so 0 does not mean "wait zero".
            if (timeout > 0)
            {
                rtData = IDTechComm.sendCommand(tx_message, ref data, IDT_Device.NGA_getCalcNextMACSetting(), timeout, "");
            }
            else
            {
                rtData = IDTechComm.sendCommand(tx_message, ref data, IDT_Device.NGA_getCalcNextMACSetting(), "");
            }
            return rtData;
        }

        /// <summary>
        /// Same routing as DeviceReset, with the timeout for the non-VP3300 path fixed inside the
        /// method.
        /// </summary>
        public static RETURN_CODE UMFG_DeviceReset(byte[] _devicenonce)
        {
            byte[] response = null;
            byte[] commandData = null;
            int timeout = 5546;
            RETURN_CODE rtnRet;
            string rspRet = "";
            string commandStr = "";

            DEVICE_PROTOCOL_Types devProtocol = IDT_Device.getProtocolType();
            rtnRet = RETURN_CODE.RETURN_CODE_DO_FAIL;
            if (devProtocol == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VP3300)
            {
                rtnRet = UMFG_DeviceResetNGA(ref rspRet, ref commandStr);
            }
            else
            {
                rtnRet = IDT_Device.SharedController.device_sendVivoCommandP2_ext(Common.getByteArray(SPIMFGDefs.ITP_Command_Management)[0],
                      Common.getByteArray(MPISecurityDefs.ITP_SubCommand_ResetDevice)[0], commandData, ref response, timeout, MPISecurityDefs.CALCULATE_MAC != 0,"");
            }
            return rtnRet;
        }
        /// <summary>
        /// For the VP3300 or VPMC protocol, Utility.getUTCDate fills dateTime through ref, and the
        /// string it returns goes into rtcdate. That assignment happens before the send, so the
        /// caller gets the date string even when the send then fails. For any other protocol
        /// rtcdate is left unchanged and DO_FAIL is returned.
        /// </summary>
        public static RETURN_CODE SetRTC(ref string rtcdate)
        {
            byte[] response = null;
            byte[] dateTime = null;
            int timeout = 5570;
            RETURN_CODE rtnRet;


            DEVICE_PROTOCOL_Types devProtocol = IDT_Device.getProtocolType();
            rtnRet = RETURN_CODE.RETURN_CODE_DO_FAIL;
            if (devProtocol == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VP3300 ||
                devProtocol == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VPMC)
            {
                rtcdate = Utility.getUTCDate(ref dateTime);
                // The date bytes produced by getUTCDate form the whole payload of the set-RTC
                // subcommand.
                rtnRet = IDT_Device.SharedController.device_sendVivoCommandP2_ext(Common.getByteArray(SPIMFGDefs.SPI_Command_MFG_CMD3)[0],
                      Common.getByteArray(SPIMFGDefs.SPI_SubCommand_MFGSetRTC)[0], dateTime, ref response, timeout, false,"");
            }
            return rtnRet;
        }

        /// <summary>
        /// The device type is checked before the protocol, so a Vanguard device always takes the
        /// SendCommand_SecureKey branch, whatever its protocol. On that branch rtcdate is not
        /// written and no date payload is built. The VP3300/VPMC branch behaves like SetRTC, but
        /// with the caller's timeout.
        /// </summary>
        public static RETURN_CODE SetRTCWithTimeout(ref string rtcdate, int timeout)
        {
            byte[] response = null;
            byte[] dateTime = null;
            RETURN_CODE rtnRet;

            DEVICE_PROTOCOL_Types devProtocol = IDT_Device.getProtocolType();
            IDT_DEVICE_Types device_type = IDT_Device.getDeviceType();

            rtnRet = RETURN_CODE.RETURN_CODE_DO_FAIL;
            if (device_type == IDT_DEVICE_Types.IDT_DEVICE_VANGUARD)
            {
                // The timeout passes through SendCommand_SecureKey, where a value of 0 or less
                // selects the send overload that has no timeout.
                rtnRet = SendCommand_SecureKey(SPIMFGDefs.ITP_Command_Management, MPISecurityDefs.ITP_SubCommand_SetRTC, ref response, timeout);
            }
            else if (devProtocol == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VP3300 ||
                devProtocol == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VPMC)
            {
                rtcdate = Utility.getUTCDate(ref dateTime);
                rtnRet = IDT_Device.SharedController.device_sendVivoCommandP2_ext(Common.getByteArray(SPIMFGDefs.SPI_Command_MFG_CMD3)[0],
                      Common.getByteArray(SPIMFGDefs.SPI_SubCommand_MFGSetRTC)[0], dateTime, ref response, timeout, false, "");
            }
            return rtnRet;
        }

        /// <summary>
        /// For the VP3300 or VPMC protocol, sends the activate-security subcommand with no payload
        /// and parses the reply. Any other protocol goes to UMFG_ActivateDeviceSecurityNGA, and the
        /// strings that helper returns are thrown away. certCSK is changed only on a successful
        /// send; on a failed send it keeps the caller's value.
        /// </summary>
        public static RETURN_CODE ActivateDeviceSecurity(ref byte[] certCSK )
        {
            byte[] response = null;
            byte[] dataBytes = null ;
            byte[] CSK = new byte[] {};
            byte[] commandData = null;
            
            int timeout = 5634; 
            RETURN_CODE rtnRet;

            DEVICE_PROTOCOL_Types devProtocol = IDT_Device.getProtocolType();
            rtnRet = RETURN_CODE.RETURN_CODE_DO_FAIL;
            if (devProtocol == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VP3300||
                devProtocol == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VPMC)
            {
                rtnRet = IDT_Device.SharedController.device_sendVivoCommandP2_ext(Common.getByteArray(SPIMFGDefs.SPI_Command_MFG_CMD3)[0],
                  Common.getByteArray(SPIMFGDefs.ITP_SubCommand_MfgActivateDevicdeSecurity)[0], commandData, ref response, timeout, false,"");
                // A null reply returns the send's own code, which may still be DO_SUCCESS.
                if (response == null)
                {
                    return rtnRet;
                }
                // The reply is compared as an upper-case hex string, and the success marker is
                // searched for anywhere in it, not only at a fixed offset.
                String responseString = Common.getHexStringFromBytes(response).ToUpper();
                dataBytes = response;
                if (rtnRet == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    if (responseString.Contains(SPIMFGDefs.NGA_SUCCESS_RESPONSE_OK_SPI))
                    {
                        // The block lengths are big-endian: the high byte is at [3] and the low
                        // byte at [4]. Worked example: [3]=0x00 and [4]=0x10 give a 16-byte first
                        // block, copied from offsets 8 through 23. The second length is then read
                        // from [22] (high) and [23] (low), and its data from offset 25. Only the
                        // second block goes back to the caller; the first stays in the local CSK.
                        CSK = new byte[response[4] + (response[3] * 256)];
                        certCSK = new byte[response[CSK.Length + 7] + (response[CSK.Length + 6] * 256)];
                        System.Array.Copy(dataBytes, 8, CSK, 0, CSK.Length);
                        System.Array.Copy(dataBytes, 9 + CSK.Length, certCSK, 0, certCSK.Length);
                    }
                    else
                    {
                        // Without the success marker, the whole raw reply is handed back in
                        // certCSK.
                        certCSK = new byte[response.Length];
                        certCSK = response;
                    }
                }
            }
            else
            {
                string CEKKey = "";
                string CMacCommand = "";
                 rtnRet = UMFG_ActivateDeviceSecurityNGA(ref certCSK, ref CEKKey,ref CMacCommand);
            }

             return rtnRet;
        }



        /// <summary>
        /// Sends the same activation subcommand as ActivateDeviceSecurity, but returns two blocks.
        /// Unlike the other activation variants, a null reply here returns DO_FAIL explicitly. When
        /// the success marker is present, the first length-prefixed block goes to certCEK and the
        /// second to certCSK. Without the marker, a different layout is parsed, described below.
        /// </summary>
        public static RETURN_CODE ActivateDeviceSecurity2(ref byte[] certCSK,ref byte[] certCEK )
        {
            byte[] response = null;
            byte[] dataBytes = null;
            byte[] commandData = null;
            int timeout = 5702;
            RETURN_CODE rtnRet;

            DEVICE_PROTOCOL_Types devProtocol = IDT_Device.getProtocolType();
            rtnRet = RETURN_CODE.RETURN_CODE_DO_FAIL;
            if (devProtocol == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VP3300 ||
                devProtocol == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VPMC)
            {
                rtnRet = IDT_Device.SharedController.device_sendVivoCommandP2_ext(Common.getByteArray(SPIMFGDefs.SPI_Command_MFG_CMD3)[0],
                  Common.getByteArray(SPIMFGDefs.ITP_SubCommand_MfgActivateDevicdeSecurity)[0], commandData, ref response, timeout, false,"");
                dataBytes = response;
                if (response == null)
                {
                    return RETURN_CODE.RETURN_CODE_DO_FAIL;
                }
                int rSize = response.Length;
                String responseString = Common.getHexStringFromBytes(response).ToUpper();
                if (rtnRet == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    if (responseString.Contains(SPIMFGDefs.NGA_SUCCESS_RESPONSE_OK_SPI))
                    {
                        // The offsets match ActivateDeviceSecurity: the first length is at
                        // [3]-[4], the first data starts at 8, and the second data starts at 9
                        // plus the first length. The difference is that the first block is kept as
                        // certCEK.
                        certCEK = new byte[response[4] + (response[3] * 256)];
                        certCSK = new byte[response[certCEK.Length + 7] + (response[certCEK.Length + 6] * 256)];
                        System.Array.Copy(dataBytes, 8, certCEK, 0, certCEK.Length);
                        System.Array.Copy(dataBytes, 9 + certCEK.Length, certCSK, 0, certCSK.Length);
                    }
                    else
                    {
                        int nLenFirst = 5;
                        if (rSize > 5)//Have CSK and CEK value
                        {
                            // In this layout certCSK comes first and its data starts at offset 5,
                            // not 8. Worked example: [3]=0x01 and [4]=0x00 give 256 bytes, copied
                            // from offsets 5 through 260.
                            certCSK = new byte[response[4] + (response[3] * 256)];
                            int tmByteLen = certCSK.Length;
                            System.Array.Copy(dataBytes, 5, certCSK, 0, certCSK.Length);

                            nLenFirst = tmByteLen + 5;
                            // The CEK length takes its high byte from nLenFirst and its low byte
                            // from nLenFirst+3; the two bytes in between are not read. E.g. a
                            // 100-byte CSK puts nLenFirst at 105, and the CEK data
                            // starts at 109.
                            certCEK = new byte[response[nLenFirst + 3] + (response[nLenFirst] * 256)];
                            System.Array.Copy(dataBytes, nLenFirst + 4, certCEK, 0, certCEK.Length);
                        }
                        else
                        {
                            // A reply of 5 bytes or fewer holds no blocks, so the raw reply is
                            // returned in certCSK and certCEK is left unchanged.
                            certCSK = new byte[response.Length];
                            certCSK = response;
                        }
                    }
                }
            }
            else
            {
                string CEKKey = "";
                string CMacCommand = "";
                // Outside VP3300/VPMC, Vanguard uses UMFG_ActivateDeviceSecurityNGA, which fills
                // only certCSK. Every other device uses the L100 helper, which can fill both
                // blocks.
                if (IDT_Device.getDeviceType() == IDT_DEVICE_Types.IDT_DEVICE_VANGUARD)
                {
                    rtnRet = UMFG_ActivateDeviceSecurityNGA(ref certCSK, ref CEKKey, ref CMacCommand);
                }
                else
                {
                    // The L100 helper receives (certCEK, certCSK) in its declared parameter order.
                    rtnRet = ActivateDeviceSecuritNGA_L100(ref certCEK, ref certCSK, ref CEKKey);
                }
            }

            return rtnRet;
        }


        /// <summary>
        /// Parses replies exactly as ActivateDeviceSecurity2 does, but uses the caller's timeout,
        /// 10000 by default. A null reply returns the send's own code instead of DO_FAIL. The
        /// device type is read once, before any branch.
        /// </summary>
        public static RETURN_CODE ActivateDeviceSecurity2WithTimeout(ref byte[] certCSK, ref byte[] certCEK, int timeout=10000)
        {
            byte[] response = null;
            byte[] dataBytes = null;
            byte[] commandData = null;
            RETURN_CODE rtnRet;

            DEVICE_PROTOCOL_Types devProtocol = IDT_Device.getProtocolType();
            IDT_DEVICE_Types device_type = IDT_Device.getDeviceType();

            rtnRet = RETURN_CODE.RETURN_CODE_DO_FAIL;
            if (devProtocol == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VP3300 ||
                devProtocol == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VPMC)
            {
                rtnRet = IDT_Device.SharedController.device_sendVivoCommandP2_ext(Common.getByteArray(SPIMFGDefs.SPI_Command_MFG_CMD3)[0],
                  Common.getByteArray(SPIMFGDefs.ITP_SubCommand_MfgActivateDevicdeSecurity)[0], commandData, ref response, timeout, false,"");
                if (response == null)
                {
                    return rtnRet;
                }
                dataBytes = response;
                int rSize = response.Length;
                String responseString = Common.getHexStringFromBytes(response).ToUpper();
                if (rtnRet == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    if (responseString.Contains(SPIMFGDefs.NGA_SUCCESS_RESPONSE_OK_SPI))
                    {
                        certCEK = new byte[response[4] + (response[3] * 256)];
                        certCSK = new byte[response[certCEK.Length + 7] + (response[certCEK.Length + 6] * 256)];
                        System.Array.Copy(dataBytes, 8, certCEK, 0, certCEK.Length);
                        System.Array.Copy(dataBytes, 9 + certCEK.Length, certCSK, 0, certCSK.Length);
                    }
                    else
                    {
                        int nLenFirst = 5;
                        if (rSize > 5)//Have CSK and CEK value
                        {
                            certCSK = new byte[response[4] + (response[3] * 256)];
                            int tmByteLen = certCSK.Length;
                            System.Array.Copy(dataBytes, 5, certCSK, 0, certCSK.Length);
                            nLenFirst = tmByteLen + 5;
                            // Worked example: a 20-byte CSK puts nLenFirst at 25. The CEK length
                            // then comes from [25] (high) and [28] (low), and its data is copied
                            // starting at offset 29.
                            certCEK = new byte[response[nLenFirst + 3] + (response[nLenFirst] * 256)];
                            System.Array.Copy(dataBytes, nLenFirst + 4, certCEK, 0, certCEK.Length);
                        }
                        else
                        {
                            certCSK = new byte[response.Length];
                            certCSK = response;
                        }
                    }
                }
            }
            else
            {
                string CEKKey = "";
                string CMacCommand = "";
                if (device_type == IDT_DEVICE_Types.IDT_DEVICE_VANGUARD)
                {
                    rtnRet = UMFG_ActivateDeviceSecurityNGA(ref certCSK, ref CEKKey, ref CMacCommand);
                }
                else
                {
                    rtnRet = ActivateDeviceSecuritNGA_L100(ref certCEK, ref certCSK, ref CEKKey);
                }
            }

            return rtnRet;
        }

        /// <summary>
        /// Parses the reply in the same way as ActivateDeviceSecurity2WithTimeout. The timeout has
        /// no default and must always be supplied.
        /// </summary>
        public static RETURN_CODE ActivateDeviceSecurity2WithTimeoutClearInst(ref byte[] certCSK, ref byte[] certCEK,int _timeout)
        {
            byte[] response = null;
            byte[] dataBytes = null;
            byte[] commandData = null;
            RETURN_CODE rtnRet;

            DEVICE_PROTOCOL_Types devProtocol = IDT_Device.getProtocolType();
            IDT_DEVICE_Types device_type = IDT_Device.getDeviceType();

            rtnRet = RETURN_CODE.RETURN_CODE_DO_FAIL;
            if (devProtocol == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VP3300 ||
                devProtocol == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VPMC)
            {
                rtnRet = IDT_Device.SharedController.device_sendVivoCommandP2_ext(Common.getByteArray(SPIMFGDefs.SPI_Command_MFG_CMD3)[0],
                  Common.getByteArray(SPIMFGDefs.ITP_SubCommand_MfgActivateDevicdeSecurity)[0], commandData, ref response, _timeout, false,"");
                if (response == null)
                {
                    return rtnRet;
                }
                dataBytes = response;
                int rSize = response.Length;
                String responseString = Common.getHexStringFromBytes(response).ToUpper();
                if (rtnRet == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    if (responseString.Contains(SPIMFGDefs.NGA_SUCCESS_RESPONSE_OK_SPI))
                    {
                        certCEK = new byte[response[4] + (response[3] * 256)];
                        certCSK = new byte[response[certCEK.Length + 7] + (response[certCEK.Length + 6] * 256)];
                        System.Array.Copy(dataBytes, 8, certCEK, 0, certCEK.Length);
                        System.Array.Copy(dataBytes, 9 + certCEK.Length, certCSK, 0, certCSK.Length);
                    }
                    else
                    {
                        int nLenFirst = 5;
                        if (rSize > 5)//Have CSK and CEK value
                        {
                            certCSK = new byte[response[4] + (response[3] * 256)];
                            int tmByteLen = certCSK.Length;
                            System.Array.Copy(dataBytes, 5, certCSK, 0, certCSK.Length);
                            nLenFirst = tmByteLen + 5;
                            certCEK = new byte[response[nLenFirst + 3] + (response[nLenFirst] * 256)];
                            System.Array.Copy(dataBytes, nLenFirst + 4, certCEK, 0, certCEK.Length);
                        }
                        else
                        {
                            certCSK = new byte[response.Length];
                            certCSK = response;
                        }
                    }
                }
            }
            else
            {
                string CEKKey = "";
                string CMacCommand = "";
                if (device_type == IDT_DEVICE_Types.IDT_DEVICE_VANGUARD)
                {
                    rtnRet = UMFG_ActivateDeviceSecurityNGA(ref certCSK, ref CEKKey, ref CMacCommand);
                }
                else
                {
                    rtnRet = ActivateDeviceSecuritNGA_L100(ref certCEK, ref certCSK, ref CEKKey);
                }
            }

            return rtnRet;
        }



        /// <summary>
        /// The DEVICE_PROTOCOL_VP3300 protocol goes to LoadCertificate_NGA, which frames the
        /// certificate and uses its own fixed timeout. Every other protocol, VPMC included, sends
        /// the raw certificate bytes as the payload of the load-cert subcommand, so there is no
        /// unsupported-protocol DO_FAIL here.
        /// </summary>
        public static RETURN_CODE LoadCertificate(byte[] cert)
        {
            byte[] response = null;
            
            int timeout = 6106;
            RETURN_CODE rtnRet;

            if (IDT_Device.getProtocolType() == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VP3300)
            {
                rtnRet = LoadCertificate_NGA(cert);
            }
            else
            {
                rtnRet = IDT_Device.SharedController.device_sendVivoCommandP2_ext(Common.getByteArray(SPIMFGDefs.SPI_Command_MFG_CMD3)[0],
                      Common.getByteArray(SPIMFGDefs.SPI_SubCommand_MFGLoadCert)[0], cert, ref response, timeout, false,"");
            }
            return rtnRet;
        }

        /// <summary>
        /// Same routing as LoadCertificate, but the caller's timeout, 3000 by default, is used on
        /// both paths.
        /// </summary>
        public static RETURN_CODE LoadCertificateWithTimeout(byte[] cert, int timeout = 3000)
        {
            byte[] response = null;
            RETURN_CODE rtnRet;

            if (IDT_Device.getProtocolType() == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VP3300)
            {
                rtnRet = LoadCertificate_NGA_WithTimeout(cert, timeout);
            }
            else
            {
                rtnRet = IDT_Device.SharedController.device_sendVivoCommandP2_ext(Common.getByteArray(SPIMFGDefs.SPI_Command_MFG_CMD3)[0],
                      Common.getByteArray(SPIMFGDefs.SPI_SubCommand_MFGLoadCert)[0], cert, ref response, timeout, false, "");
            }
            return rtnRet;
        }
    
        /// <summary>
        /// For the VP3300 protocol, a command string is built with RKIUtility.RKI and sent through
        /// IDTechComm.sendCommand. The command byte is NGA_sCommand_V, or ITP_Command_MAC for
        /// Vanguard. Every other protocol sends the validate-cert-tree subcommand with no payload
        /// through the vivo P2 sender. strResponse is not written on either path.
        /// </summary>
        public static RETURN_CODE ValidateCertTree(ref string strResponse,int _timeout)
        {
            byte[] response=null;
            byte[] result = new byte[128];

            byte[] commandData = null;
            
            DEVICE_PROTOCOL_Types devProtocol = IDT_Device.getProtocolType();
            RETURN_CODE rtnRet = RETURN_CODE.RETURN_CODE_DO_FAIL;
             if (devProtocol == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VP3300)
            {
                IDT_DEVICE_Types device_type = IDT_Device.getDeviceType();
                string strCommand = SPIMFGDefs.NGA_sCommand_V;
                if (device_type == IDT_DEVICE_Types.IDT_DEVICE_VANGUARD)
                {
                    strCommand = SPIMFGDefs.ITP_Command_MAC;
                }

                RKIUtility.RKI rki = new RKIUtility.RKI();
                string commandString = "";
                string[] rki_params = new string[] { };
                // The parameter array passed in is empty, and the built command comes back through
                // commandString. The bool result is kept in rki_RV.
                bool rki_RV = rki.createCommandString(rki_params, strCommand, SPIMFGDefs.NGA_sSubCommand, ref commandString);

                // The reply is written into result through ref. A failed send returns its code at
                // once, before any status bytes are read.
                rtnRet = IDTechComm.sendCommand(Common.getByteArray(commandString), ref result, IDT_Device.NGA_getCalcNextMACSetting(), _timeout, "");
                if (rtnRet != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    return rtnRet;
                }
                // Device status byte 4 must be 0 for success. For a 6 or 7 byte reply with byte 3
                // equal to 0, bytes 4..5 are returned as a big-endian code, e.g. 0x01 0x02 gives
                // 0x0102. A shorter reply is DO_FAIL.
                if (result[4] != 0x00 || result.Length < 6)
                {
                    if (result.Length == 6 || result.Length == 7)
                    {
                        if (result[3] == 0x00)
                        {
                            return (RETURN_CODE)((result[4] << 8) + result[5]);
                        }
                    }

                    return RETURN_CODE.RETURN_CODE_DO_FAIL;
                }
            }
            else
            {
                rtnRet = IDT_Device.SharedController.device_sendVivoCommandP2_ext(Common.getByteArray(SPIMFGDefs.SPI_Command_MFG_CMD3)[0],
                      Common.getByteArray(SPIMFGDefs.SPI_SubCommand_MFGValidateCertTree)[0], commandData, ref response, _timeout, false,"");
            }


            return rtnRet;
        }
        /// <summary>
        /// Takes exactly the same steps as ValidateCertTree: the same command is chosen, built and
        /// sent, and the reply is mapped in the same way. No caller data is added to the command.
        /// </summary>
        public static RETURN_CODE ValidateCertTreeWithInputData(ref string strResponse,int _timeout)
        {
            byte[] response = null;
            byte[] result = new byte[128];

            byte[] commandData = null;

            DEVICE_PROTOCOL_Types devProtocol = IDT_Device.getProtocolType();
            RETURN_CODE rtnRet = RETURN_CODE.RETURN_CODE_DO_FAIL;
            if (devProtocol == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VP3300)
            {
                IDT_DEVICE_Types device_type = IDT_Device.getDeviceType();
                string strCommand = SPIMFGDefs.NGA_sCommand_V;
                if (device_type == IDT_DEVICE_Types.IDT_DEVICE_VANGUARD)
                {
                    strCommand = SPIMFGDefs.ITP_Command_MAC;
                }

                RKIUtility.RKI rki = new RKIUtility.RKI();
                string commandString = "";
                string[] rki_params = new string[] { };
                bool rki_RV = rki.createCommandString(rki_params, strCommand, SPIMFGDefs.NGA_sSubCommand, ref commandString);

                rtnRet = IDTechComm.sendCommand(Common.getByteArray(commandString), ref result, IDT_Device.NGA_getCalcNextMACSetting(), _timeout, "");
                if (rtnRet != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    return rtnRet;
                }
                // The status-to-code mapping is the same as in ValidateCertTree.
                if (result[4] != 0x00 || result.Length < 6)
                {
                    if (result.Length == 6 || result.Length == 7)
                    {
                        if (result[3] == 0x00)
                        {
                            return (RETURN_CODE)((result[4] << 8) + result[5]);
                        }
                    }

                    return RETURN_CODE.RETURN_CODE_DO_FAIL;
                }
            }
            else
            {
                rtnRet = IDT_Device.SharedController.device_sendVivoCommandP2_ext(Common.getByteArray(SPIMFGDefs.SPI_Command_MFG_CMD3)[0],
                      Common.getByteArray(SPIMFGDefs.SPI_SubCommand_MFGValidateCertTree)[0], commandData, ref response, _timeout, false, "");
            }


            return rtnRet;
        }

        /// <summary>
        /// Sends the activate-lock subcommand with no payload, only for the VP3300 or VPMC
        /// protocol. Any other protocol returns DO_FAIL without sending. The timeout used is the
        /// one assigned inside the branch, and the reply is not returned.
        /// </summary>
        public static RETURN_CODE ActivateLock()
        {
            byte[] response = null;
            byte[] commandData = null;
            

            int timeout = 6334; 
            RETURN_CODE rtnRet;

            DEVICE_PROTOCOL_Types devProtocol = IDT_Device.getProtocolType();
            rtnRet = RETURN_CODE.RETURN_CODE_DO_FAIL;
            if (devProtocol == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VP3300 ||
                devProtocol == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VPMC)
            {
                timeout = 6358;
                rtnRet = IDT_Device.SharedController.device_sendVivoCommandP2_ext(Common.getByteArray(SPIMFGDefs.SPI_Command_MFG_CMD3)[0],
                      Common.getByteArray(SPIMFGDefs.SPI_SubCommand_MFGActivateLock)[0], commandData, ref response, timeout, false,"");
            }


            return rtnRet;
        }

        /// <summary>
        /// For the VP3300 or VPMC protocol, sends the start-secure-task subcommand with an empty
        /// payload and a timeout argument of 0. For any other protocol nothing is sent, and
        /// strResponse is built from the MFG_StartSecureTask text plus the numeric DO_FAIL code and
        /// its error string. On the sending path strResponse is left as the caller passed it.
        /// </summary>
        public static RETURN_CODE StartSecureTask(ref string strResponse)
        {
            byte[] response = new byte[] {} ;
            byte[] commandData = new byte[] { };

            RETURN_CODE rtnRet;

            DEVICE_PROTOCOL_Types devProtocol = IDT_Device.getProtocolType();
            rtnRet = RETURN_CODE.RETURN_CODE_DO_FAIL;
            // Any exception is swallowed, and the method returns whatever rtnRet held at that
            // moment: DO_FAIL if the send never completed.
            try
            {
                if (devProtocol == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VP3300 ||
                    devProtocol == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VPMC)
                {

                    rtnRet = IDT_Device.SharedController.device_sendVivoCommandP2_ext(Common.getByteArray(SPIMFGDefs.SPI_Command_MFG_CMD3)[0],
                          Common.getByteArray(SPIMFGDefs.SPI_SubCommand_MFGStartSecureTask)[0], commandData, ref response, 0, false, "");
                }
                else
                {
                    strResponse = SPIMFGDefs.MFG_StartSecureTask;
                        // The code is cast to ushort and formatted with {0:d}, so the text shows
                        // its decimal value, followed by the errorCode.getErrorString text in
                        // brackets.
                        strResponse =  strResponse + "Return Code:" + String.Format("{0:d}", (ushort)rtnRet) + " [" + errorCode.getErrorString(rtnRet) + "]";
                }
            }
            catch (Exception)
            {

            }
            return rtnRet;
        }

        /// <summary>
        /// Uses the same subcommand as StartSecureTask. The one-byte 0xFF payload is the only thing
        /// that sets this request apart from the empty start payload. Unlike StartSecureTask there
        /// is no try/catch, so exceptions from the SDK call reach the caller.
        /// </summary>
        public static RETURN_CODE EndSecureTask(ref string strResponse)
        {
            byte[] response = new byte[] { };
            byte[] commandData;
            commandData = new byte[1];
            commandData[0] = 0xFF;

           
            RETURN_CODE rtnRet;

            DEVICE_PROTOCOL_Types devProtocol = IDT_Device.getProtocolType();
            rtnRet = RETURN_CODE.RETURN_CODE_DO_FAIL;
            if (devProtocol == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VP3300 ||
                devProtocol == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VPMC)
            {
                rtnRet = IDT_Device.SharedController.device_sendVivoCommandP2_ext(Common.getByteArray(SPIMFGDefs.SPI_Command_MFG_CMD3)[0],
                      Common.getByteArray(SPIMFGDefs.SPI_SubCommand_MFGStartSecureTask)[0], commandData, ref response, 0, false,"");
            }
            else
            {
                strResponse = SPIMFGDefs.MFG_EndSecureTask;
                strResponse = strResponse + "Return Code:" + String.Format("{0:d}", (ushort)rtnRet) + " [" + errorCode.getErrorString(rtnRet) + "]";
            }
            return rtnRet;
        }

        /// <summary>
        /// For the VP3300 protocol, the command is the SPI_Command_SetSerialNumber hex text joined
        /// with the hex form of serialNum, converted to bytes and sent with MAC off and a timeout
        /// of 2000. Any other protocol converts serialNum with StringHelper.ASCIItoHex and sends
        /// those bytes as the payload of the set-serial subcommand.
        /// </summary>
        public static RETURN_CODE SetSerialNumber(string serialNum)
        {
            byte[] response = null;
            byte[] asciiByteArray = null;
            int timeout = 6510;
            RETURN_CODE rtnRet = RETURN_CODE.RETURN_CODE_DO_FAIL;

            if (IDT_Device.getProtocolType() == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VP3300)
            {
                byte[] rxBuf = new byte[64];
                 rtnRet = IDTechComm.sendCommand(Common.getByteArray(SPIMFGDefs.SPI_Command_SetSerialNumber + Common.stringToHexString(serialNum)), 
                                                                            ref rxBuf, false,2000, "");
                
                               
                if (rtnRet != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    return rtnRet;
                }
                // A zero status byte at [4] counts as success. A nonzero status on a 6- or 7-byte
                // reply whose [3] is 0x00 is returned as the big-endian code formed from [4] and
                // [5]. Anything else is DO_FAIL.
                if (rxBuf[4] != 0x00 || rxBuf.Length < 6)
                {
                    if (rxBuf.Length == 6 || rxBuf.Length == 7)
                    {
                        if (rxBuf[3] == 0x00)
                        {
                            return (RETURN_CODE)((rxBuf[4] << 8) + rxBuf[5]);
                        }
                    }

                    return RETURN_CODE.RETURN_CODE_DO_FAIL;
                }
            }
            else
            {
                asciiByteArray = Common.getByteArray(StringHelper.ASCIItoHex(serialNum));
                rtnRet = IDT_Device.SharedController.device_sendVivoCommandP2_ext(Common.getByteArray(SPIMFGDefs.SPI_Command_MFG_CMD3)[0],
                          Common.getByteArray(SPIMFGDefs.SPI_SubCommand_MFGSetSerialNumber)[0], asciiByteArray, ref response, timeout, false,"");
            }
            return rtnRet;
        }

        /// <summary>
        /// The VP3300 protocol returns RETURN_CODE_FAIL, not DO_FAIL, and sends nothing. Every
        /// other protocol passes the command bytes unchanged as the payload of the set-initial-mode
        /// subcommand.
        /// </summary>
        public static RETURN_CODE SetDeviceInitalMode(byte[] command)
        {
            byte[] response = null;
            int timeout = 6602;
            
            if (IDT_Device.getProtocolType() == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VP3300)
                return RETURN_CODE.RETURN_CODE_FAIL;
   
            RETURN_CODE  rtnRet = IDT_Device.SharedController.device_sendVivoCommandP2_ext(Common.getByteArray(SPIMFGDefs.SPI_Command_MFG_CMD3)[0],
                      Common.getByteArray(SPIMFGDefs.SPI_SubCommand_MFGSetDeviceInitialMode)[0], command, ref response, timeout, false,"");
            return rtnRet;
        }

        /// <summary>
        /// Frames a certificate for the VP3300 path. A null certificate returns RETURN_CODE_FAIL,
        /// and one shorter than 5 bytes returns DO_FAIL. The frame is laid out as command byte,
        /// subcommand byte, NGA_SPI_LoadCert, then a two-byte length and the certificate. It is
        /// sent through IDTechComm.sendCommand with a fixed timeout of 3000.
        /// </summary>
        public static RETURN_CODE LoadCertificate_NGA(byte[] cert)
        {
            byte[] result = new byte[128];
            byte[] commandBuf = new byte[128];

            if (cert == null)
            {
                return RETURN_CODE.RETURN_CODE_FAIL;
            }
            if (cert.Length < 5)
            {
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            }

            int nCLen = cert.Length;
            commandBuf = new byte[5 + nCLen];
            // The first byte is ITP_Command_Management for Vanguard and NGA_sCommand_V for every
            // other device type.
            if (IDT_Device.getDeviceType() == IDT_DEVICE_Types.IDT_DEVICE_VANGUARD)
            {
                commandBuf[0] = Common.getByteArray(SPIMFGDefs.ITP_Command_Management)[0];
            }
            else
            {
                commandBuf[0] = Common.getByteArray(SPIMFGDefs.NGA_sCommand_V)[0];
            }
            commandBuf[1] = Common.getByteArray(SPIMFGDefs.NGA_sSubCommand)[0];
            commandBuf[2] = SPIMFGDefs.NGA_SPI_LoadCert;
            // This length is little-endian, unlike the big-endian lengths read from activation
            // replies. Worked example: a 300-byte certificate (0x012C) gives [3]=0x2C and
            // [4]=0x01, and a 305-byte frame. Only the low 16 bits of the length fit in these two
            // bytes.
            commandBuf[3] = (byte)(nCLen & 0xFF);
            commandBuf[4] = (byte)((nCLen >> 8) & 0xFF);
            System.Array.Copy(cert, 0, commandBuf, 5, cert.Length);

            if (commandBuf.Length < 5)
            {
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            }
            RETURN_CODE rtnRet = IDTechComm.sendCommand(commandBuf, ref result, IDT_Device.NGA_getCalcNextMACSetting(), 3000, "");
            if (rtnRet != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rtnRet;
            }
            // The reply status is mapped in the same way as in SetSerialNumber: 0 at [4] means
            // success, and a 6- or 7-byte reply with [3]=0x00 yields the code built from [4] and
            // [5].
            if (result[4] != 0x00 || result.Length < 6)
            {
                if (result.Length == 6 || result.Length == 7)
                {
                    if (result[3] == 0x00)
                    {
                        return (RETURN_CODE)((result[4] << 8) + result[5]);
                    }
                }

                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            }
            return rtnRet;
        }
        /// <summary>
        /// Builds the same frame as LoadCertificate_NGA, but sends it as a hex string through
        /// SharedController.device_sendDataCommand_ext with the caller's timeout. The MAC flags
        /// come from the SPIMFGDefs constants, not from NGA_getCalcNextMACSetting.
        /// </summary>
        public static RETURN_CODE LoadCertificate_NGA_WithTimeout(byte[] cert,int timeout)
        {
            byte[] result = new byte[128];
            byte[] commandBuf = new byte[128];

            if (cert == null)
            {
                return RETURN_CODE.RETURN_CODE_FAIL;
            }
            if (cert.Length < 5)
            {
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            }

            int nCLen = cert.Length;
            commandBuf = new byte[5 + nCLen];
            if (IDT_Device.getDeviceType() == IDT_DEVICE_Types.IDT_DEVICE_VANGUARD)
            {
                commandBuf[0] = Common.getByteArray(SPIMFGDefs.ITP_Command_Management)[0];
            }
            else
            {
                commandBuf[0] = Common.getByteArray(SPIMFGDefs.NGA_sCommand_V)[0];
            }
            commandBuf[1] = Common.getByteArray(SPIMFGDefs.NGA_sSubCommand)[0];
            commandBuf[2] = SPIMFGDefs.NGA_SPI_LoadCert;
            commandBuf[3] = (byte)(nCLen & 0xFF);
            commandBuf[4] = (byte)((nCLen >> 8) & 0xFF);
            System.Array.Copy(cert, 0, commandBuf, 5, cert.Length);

            if (commandBuf.Length < 5)
            {
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            }
            string hexCommand = Common.getHexStringFromBytes(commandBuf);
            bool calcResponse = SPIMFGDefs.CALCULATE_MAC != 0;
            bool calcNGAMAC = SPIMFGDefs.NGA_MAC != 0;
            // calcNextITP and calcNextNGA are static fields on IDTechComm, so the values set here
            // remain in place after this method returns.
            IDTechComm.calcNextITP = SPIMFGDefs.ITP_MAC != 0;
            IDTechComm.calcNextNGA = calcNGAMAC;
            RETURN_CODE rtnRet = IDT_Device.SharedController.device_sendDataCommand_ext(hexCommand, calcNGAMAC,
                ref result, timeout, calcResponse,"");
            if (rtnRet != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rtnRet;
            }
            if (result[4] != 0x00 || result.Length < 6)
            {
                if (result.Length == 6 || result.Length == 7)
                {
                    if (result[3] == 0x00)
                    {
                        return  (RETURN_CODE)((result[4] << 8) + result[5]);
                    }
                }

                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            }
            return rtnRet;
        }
        /// <summary>
        /// Builds and sends a framed reset command. strCommand returns the exact hex string that
        /// was built, and strResponse returns a text report. The command byte and the date offset
        /// depend on the device type. Vanguard sends the hex string through
        /// device_sendDataCommand_ext; other devices send its byte form through
        /// IDTechComm.sendCommand.
        /// </summary>
        public static RETURN_CODE UMFG_DeviceResetNGA(ref string strResponse, ref string strCommand)
        {
            byte[]  result =new byte [128] ;
            byte[] commandData = new byte[128];
            
            DateTime d = DateTime.UtcNow;
            IDT_DEVICE_Types device_type = IDT_Device.getDeviceType();
            int nTimeOut = 5942;
            string strSPICommand = SPIMFGDefs.NGA_sCommand_V;
            int nSPIResetTime = 5946;
            if (device_type == IDT_DEVICE_Types.IDT_DEVICE_VANGUARD)
            {
                strSPICommand = SPIMFGDefs.ITP_Command_Management;
                nTimeOut = 2470;
            }

            // The current UTC time is moved forward by nTimeOut seconds, a larger value for
            // non-Vanguard devices. The result is formatted as a twelve-character yyyyMMddHHmm
            // value.
            DateTime d1 = d.AddSeconds(nTimeOut);
            String displayDate = d1.ToString("yyyyMMddHHmm");
            // Substring(2, 10) drops the first two characters, the century digits, and leaves
            // yyMMddHHmm to end the command. The literal hex block in the middle is copied in
            // unchanged.
            strCommand = strSPICommand + SPIMFGDefs.NGA_sSubCommandResetDevice + "010501020201999191" + displayDate.Substring(2, 10);
             commandData = Common.getByteArray(strCommand);
            // nSPIResetTime is used as the send timeout and reported in the strResponse text.
            strResponse="SPIResetTime = " + nSPIResetTime.ToString();

            bool calcResponse = SPIMFGDefs.CALCULATE_MAC != 0;
            bool calcNGAMAC = SPIMFGDefs.NGA_MAC != 0;
            IDTechComm.calcNextITP = SPIMFGDefs.ITP_MAC != 0;
            IDTechComm.calcNextNGA = calcNGAMAC;

            RETURN_CODE rtnRet;
            // Both routes use nSPIResetTime as the timeout. Only the Vanguard route uses the
            // calcResponse and calcNGAMAC values computed above.
            if(device_type == IDT_DEVICE_Types.IDT_DEVICE_VANGUARD)
            {
                rtnRet = IDT_Device.SharedController.device_sendDataCommand_ext(strCommand, calcNGAMAC, ref result,
                                nSPIResetTime, calcResponse,"");
            }
            else
            {
                rtnRet = IDTechComm.sendCommand(commandData, ref result, IDT_Device.NGA_getCalcNextMACSetting(),
                    nSPIResetTime, "");
            }
            if (rtnRet != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rtnRet;
            }
            // A nonzero status at [4] on a 6- or 7-byte reply with [3]=0x00 is returned as the
            // big-endian code from [4] and [5]. Any other nonzero status is DO_FAIL.
            if (result[4] != 0x00 || result.Length < 6)
            {
                if (result.Length == 6 || result.Length == 7)
                {
                    if (result[3] == 0x00)
                    {
                        return  (RETURN_CODE)((result[4] << 8) + result[5]);
                    }
                }

                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            }

            return rtnRet;
        }
        /// <summary>
        /// Builds an activation command with RKIUtility.RKI from ITP_Command_MAC and the activate
        /// subcommand, and writes it into strCommand for the caller. It sets the static MAC flags
        /// and sends the command through device_sendDataCommand_ext. On success, signCSR receives
        /// every reply byte after the first five, and strResponse receives the success marker.
        /// </summary>
        public static RETURN_CODE UMFG_ActivateDeviceSecurityNGA(ref byte [] signCSR, ref string strResponse , ref string strCommand)
        {
            RETURN_CODE rtnV = RETURN_CODE.RETURN_CODE_DO_FAIL ;
            try
            {
                byte[] result =new byte [128] ;
                RKIUtility.RKI rki = new RKIUtility.RKI();

                string commandString = "";
                // The parameter array holds a single empty string, which here is the value of
                // commandString.
                string[] rki_params = new string[] { commandString };
                rki.createCommandString(rki_params, SPIMFGDefs.ITP_Command_MAC, SPIMFGDefs.SPI_SubCommand_MFGActivateDeviceSecurity, ref strCommand);

                int  npTimeout = 5954; 
                bool calcResponse = SPIMFGDefs.CALCULATE_MAC != 0;
                bool calcNGAMAC = SPIMFGDefs.NGA_MAC != 0;
                IDTechComm.calcNextITP = SPIMFGDefs.ITP_MAC != 0;
                IDTechComm.calcNextNGA = calcNGAMAC;
                rtnV = IDT_Device.SharedController.device_sendDataCommand_ext(strCommand, calcNGAMAC, ref result,
                                        npTimeout, calcResponse,"");

                
                // A status-derived code is tried only when the send failed. It replaces rtnV only
                // for a 5- to 7-byte reply with [3]=0x00.
                if (rtnV != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    if (result[4] != 0x00 || result.Length < 6)
                    {
                        if (result.Length == 5 || result.Length == 6 || result.Length == 7)
                        {
                            if (result[3] == 0x00)
                            {
                                rtnV = (RETURN_CODE)((result[4] << 8) + result[5]);
                            }
                        }
                    }
                }
                if (rtnV == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {

                    // Worked example: a 133-byte reply gives nLenCSK = 128, and bytes 5 through
                    // 132 are copied into signCSR.
                    int nLenCSK = result.Count() - 5;
                    signCSR = new byte[nLenCSK];
                    Array.Copy(result, 5, signCSR, 0, nLenCSK);
                    if (result.Length == 0)
                    {
                        rtnV = RETURN_CODE.RETURN_CODE_RSP_BUF_ERR;
                    }
                    else
                    {
                        strResponse = SPIMFGDefs.NGA_SUCCESS_RESPONSE_OK_SPI;
                    }
                }

            }
            catch (Exception) 
            {
                rtnV = RETURN_CODE.RETURN_CODE_DO_FAIL;
            }
            return rtnV;
        }
        /// <summary>
        /// Sends two commands in sequence. The first is the bytes of NGA_SUCCESS_RESPONSE_OK_SPI;
        /// the second is an RKI-built NGA_sCommand_V activation command. Only the second send's
        /// code survives in rtnV. The second reply is then parsed into a CSK block and an optional
        /// CEK block. Note the parameter order: certCEK comes before certCSK.
        /// </summary>
        public static RETURN_CODE ActivateDeviceSecuritNGA_L100(ref byte [] certCEK,ref byte[] certCSK, ref string strResponse)
        {
            RETURN_CODE rtnV = RETURN_CODE.RETURN_CODE_DO_FAIL ;
            try
            {
                byte[] result = new byte[128];
                string strCommand = "";

                RKIUtility.RKI rki = new RKIUtility.RKI();
                int timeout = 6610;

                rtnV = IDTechComm.sendCommand(Common.getByteArray(SPIMFGDefs.NGA_SUCCESS_RESPONSE_OK_SPI), ref result, 
                                                                    IDT_Device.NGA_getCalcNextMACSetting(), timeout, "");

                string commandString = "";
                string[] rki_params = new string[] { commandString };
                bool rki_RV = rki.createCommandString(rki_params, SPIMFGDefs.NGA_sCommand_V, SPIMFGDefs.SPI_SubCommand_MFGActivateDeviceSecurity, ref strCommand);
                rtnV = IDTechComm.sendCommand(Common.getByteArray(strCommand), ref result, IDT_Device.NGA_getCalcNextMACSetting(), timeout, "");

                // The upper-case hex of the reply is stored first. On normal completion it is
                // later replaced by the success marker.
                strResponse = Common.getHexStringFromBytes(result).ToUpper();

               if (rtnV != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
               {

                   {
                       if (result[4] != 0x00 || result.Length < 6)
                       {
                           if (result.Length == 5 || result.Length == 6 || result.Length == 7)
                           {
                               if (result[3] == 0x00)
                               {
                                   rtnV = (RETURN_CODE)((result[4] << 8) + result[5]);
                               }
                           }
                       }
                   }
               }

               // This mapping runs whatever rtnV holds, so a 6- or 7-byte reply with [3]=0x00
               // replaces even a success code with the code built from [4] and [5].
               if (result.Length == 5 || result.Length == 6 || result.Length == 7)
               {
                   if (result[3] == 0x00)
                   {
                       rtnV = (RETURN_CODE)((result[4] << 8) + result[5]);
                   }
               }

               int CSK_Len_FirstByte = 5;
               int CEK_Len_FisrtByte = 5;

               // Here the CSK length is little-endian, low byte at [5] and high byte at [6], and
               // the data starts at offset 8. Worked example: [5]=0x00 and [6]=0x01 give a
               // 256-byte CSK.
               certCSK = new byte[result[5] + (result[6] * 256)];
               CSK_Len_FirstByte = certCSK.Length;
               if (result.Length < 5)
               {
                   strResponse = SPIMFGDefs.NGA_SUCCESS_RESPONSE_OK_SPI; 
                   return RETURN_CODE.RETURN_CODE_DO_FAIL;
               }
               
                Array.Copy(result, 8, certCSK, 0, certCSK.Length);

               // Worked example: with a 256-byte CSK, CEK_Len_FisrtByte is 261. The CEK length's
               // high byte is then [261] and its low byte [263], and the data is copied from 265.
               // The reply must be longer than 264 bytes for the CEK to be read at all.
               CEK_Len_FisrtByte = CSK_Len_FirstByte + 5;
                // When the reply is too short, certCEK is left with the value the caller passed
                // in.
                if (result.Length > (CEK_Len_FisrtByte + 3))
                {
                    certCEK = new byte[result[CEK_Len_FisrtByte + 2] + result[CEK_Len_FisrtByte] * 256];
                    Array.Copy(result, CEK_Len_FisrtByte + 4, certCEK, 0, certCEK.Length);
                  }
                strResponse = SPIMFGDefs.NGA_SUCCESS_RESPONSE_OK_SPI;
                }
            catch (Exception)
            {
                rtnV = RETURN_CODE.RETURN_CODE_DO_FAIL;
            }
            return rtnV;
        }
    }
}
