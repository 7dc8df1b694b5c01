using System;
using IDTechSDK;
using SelnoLor;

namespace Example
{
    /// <summary>
    /// A manufacturing program's part: attaches the stand-in VP3300 reader, queues its replies, and
    /// runs a signed master reset and an activate-security command. Start the signing stand-in first.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            IDT_Device.attachReader(DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VP3300, IDT_DEVICE_Types.IDT_DEVICE_UNKNOWN);

            // The reader's nonce, then its OK to the signed master reset.
            IDT_Device.queueReply(RETURN_CODE.RETURN_CODE_DO_SUCCESS, new byte[] { 0x1A, 0x2B, 0x3C, 0x4D, 0x5E, 0x6F, 0x70, 0x81 });
            IDT_Device.queueReply(RETURN_CODE.RETURN_CODE_DO_SUCCESS, new byte[0]);
            string dataTosign = "", signdata = "", strResponse = "";
            RETURN_CODE rt = SMFG.MasterReset("12345678", "", ref dataTosign, ref signdata, ref strResponse);
            Console.WriteLine("MasterReset: " + rt);
            Console.WriteLine("  signed data: " + dataTosign);
            Console.WriteLine("  signature:   " + signdata);

            // A reply with a 3-byte CSK at offset 5, then the CEK header and a 2-byte CEK.
            IDT_Device.queueReply(RETURN_CODE.RETURN_CODE_DO_SUCCESS,
                new byte[] { 0x00, 0x00, 0x00, 0x00, 0x03, 0xC1, 0xC2, 0xC3, 0x00, 0x00, 0x00, 0x02, 0xE1, 0xE2 });
            byte[] certCSK = null, certCEK = null;
            rt = UMFG.ActivateDeviceSecurity2(ref certCSK, ref certCEK);
            Console.WriteLine("ActivateDeviceSecurity2: " + rt);
            Console.WriteLine("  CSK: " + Common.getHexStringFromBytes(certCSK));
            Console.WriteLine("  CEK: " + Common.getHexStringFromBytes(certCEK));
        }
    }
}
