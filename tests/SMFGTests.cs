using System;
using System.Globalization;
using System.Linq;
using IDTechSDK;
using SelnoLor;
using Xunit;
using P = IDTechSDK.DEVICE_PROTOCOL_Types;

namespace Tests
{
    public class SMFGTests : ReaderTests
    {
        private readonly SigningFixture signing;
        /// <summary>
        /// These are passed by ref to every command and so are overwritten by each call; xUnit
        /// makes a new test object for each test, so no value carries over between tests.
        /// </summary>
        private string dataTosign = "", signdata = "", strResponse = "";

        public SMFGTests(SigningFixture signing)
        {
            this.signing = signing;
        }

        [Fact]
        public void GetDeviceCert_OnVP5350_SendsCommand105AndReturnsTheCertificate()
        {
            attach(P.DEVICE_PROTOCOL_VP5350);
            byte[] cert = Enumerable.Range(0, 129).Select(i => (byte)i).ToArray();
            // The header's length bytes 0x81, 0x00 give 129 (0x81), which is the size of cert. The
            // test expects exactly those 129 bytes back as the CSK.
            reply(new byte[] { 0x82, 0x00, 0x81, 0x00 }.Concat(cert).ToArray());
            byte[] certCSK = null;

            Assert.Equal(ok, SMFG.GetDeviceCert(ref certCSK));
            // Each of the three empty parameters is sent as a zero length, "0000", with no data
            // after it.
            Assert.Equal("0105" + param("") + param("") + param(""), sent(0));
            Assert.Equal(cert, certCSK);
        }

        [Fact]
        public void GetDeviceCert2_SplitsALongReplyIntoCskAndCek()
        {
            attach(P.DEVICE_PROTOCOL_VP3300);
            byte[] csk = Enumerable.Repeat((byte)0x11, 1000).ToArray();
            byte[] cek = Enumerable.Repeat((byte)0x22, 30).ToArray();
            // A block's length is read low byte first: E8 03 gives 0x03E8, 1000 bytes of CSK; the
            // second block's 30, 0x00 gives the 30 bytes of CEK.
            reply(new byte[] { 0x82, 0x00, 0xE8, 0x03 }.Concat(csk).Concat(new byte[] { 0x82, 0x00, 30, 0x00 }).Concat(cek).ToArray());
            byte[] certCSK = null, certCEK = null;

            Assert.Equal(ok, SMFG.GetDeviceCert2(ref certCSK, ref certCEK));
            Assert.Equal("0534", sent(0));
            Assert.Equal(csk, certCSK);
            Assert.Equal(cek, certCEK);

            // On VP5350 the CEK comes first; each block has the tag, a byte, then its length.
            attach(P.DEVICE_PROTOCOL_VP5350);
            reply(0x82, 0x00, 0x02, 0x00, 0xE1, 0xE2, 0x82, 0x00, 0x03, 0x00, 0xC1, 0xC2, 0xC3);
            Assert.Equal(ok, SMFG.GetDeviceCert2(ref certCSK, ref certCEK));
            // VP5350 sends a fixed frame for this request, unlike the two-byte "0534" on VP3300.
            Assert.Equal("9901000005014105712C", sent(0));
            Assert.Equal(new byte[] { 0xC1, 0xC2, 0xC3 }, certCSK);
            Assert.Equal(new byte[] { 0xE1, 0xE2 }, certCEK);
        }

        [Fact]
        public void GetDeviceCertReturnResponse_OnVP5350_HandsBackTheWholeReply()
        {
            attach(P.DEVICE_PROTOCOL_VP5350);
            byte[] response = { 0x82, 0x00, 0x03, 0x00, 0xC1, 0xC2, 0xC3 };
            reply(response);
            byte[] certCSK = null, deviceResponse = null;

            Assert.Equal(ok, SMFG.GetDeviceCertReturnResponse(ref certCSK, ref deviceResponse));
            Assert.Equal("99010000050105712C", sent(0));
            Assert.Equal(new byte[] { 0xC1, 0xC2, 0xC3 }, certCSK);
            // deviceResponse is expected to equal the whole reply, header included, while certCSK
            // holds only the three bytes after the header.
            Assert.Equal(response, deviceResponse);
        }

        [Theory]
        [InlineData(128, 0x80, 0x0123)]
        [InlineData(256, 0x80, 0x0123)]
        [InlineData(512, 0x80, 0x0123)]
        [InlineData(130, 0x80, 0)]
        [InlineData(128, 0x81, 0)]
        public void GetDeviceCert_ReadsAStatusWordOnlyFromA128_256Or512ByteReplyStartingWith80(int length, byte first, int expected)
        {
            attach(P.DEVICE_PROTOCOL_VP5350);
            reply(bytes(length, first, 0x01, 0x23));
            byte[] certCSK = null;

            Assert.Equal((RETURN_CODE)expected, SMFG.GetDeviceCert(ref certCSK));
        }

        [Fact]
        public void GetCACertAndGetSubCACert_OnVP5350_ReturnTheReply()
        {
            attach(P.DEVICE_PROTOCOL_VP5350);
            reply(0x82, 0x01, 0x02);
            reply(0x82, 0x03);
            byte[] ca = null, subCa = null;

            Assert.Equal(ok, SMFG.GetCACert(3000, ref ca, ref strResponse));
            Assert.Equal(ok, SMFG.GetSubCACert(3000, ref subCa, ref strResponse));
            // Each call sends one frame and reads one reply, so the two queued replies go to the
            // CA and sub-CA calls in that order.
            Assert.Equal(new[] { "8100", "8101" }, new[] { sent(0), sent(1) });
            Assert.Equal(new byte[] { 0x82, 0x01, 0x02 }, ca);
            Assert.Equal(new byte[] { 0x82, 0x03 }, subCa);
        }

        [Fact]
        public void GetCACert_ReportsTheReaderStatusInHex()
        {
            attach(P.DEVICE_PROTOCOL_VP5350);
            reply(bytes(256, 0x80, 0x6A, 0x82));
            byte[] ca = null;

            // The bytes 0x6A, 0x82 after 0x80 in a 256-byte reply become the returned code 0x6A82,
            // and the message shows it as four hex digits.
            Assert.Equal((RETURN_CODE)0x6A82, SMFG.GetCACert(3000, ref ca, ref strResponse));
            Assert.Contains("ERROR: Get CA Certificate (6A82)", strResponse);
        }

        [Fact]
        public void SetCRLAndRemoveCRL_SendThePayloadBuiltFromArrayString()
        {
            string[] crl = { "", "", "01", "", "", "A1B2C3" };
            // Each of the six strings becomes a two-byte length and its hex, so an empty string is
            // sent as "0000".
            string payload = param("") + param("") + param("01") + param("") + param("") + param("A1B2C3");

            attach(P.DEVICE_PROTOCOL_VP3300);
            reply();
            Assert.Equal(ok, SMFG.SMFG_SetCRL(crl, ref strResponse));
            Assert.Equal("0123" + payload, sent(0));
            Assert.Equal("Set CRL Success", strResponse);

            attach(P.DEVICE_PROTOCOL_NGA);
            reply();
            Assert.Equal(ok, SMFG.SMFG_RemoveCRL(crl, ref strResponse));
            Assert.Equal("0131" + payload, sent(0));
            Assert.Equal("Remove CRL Success", strResponse);
        }

        [Fact]
        public void SetCRL_RefusesEmptyOrNonHexDataWithoutSending()
        {
            attach(P.DEVICE_PROTOCOL_VP3300);
            // An array of six nulls counts as no data, and the call fails before any command
            // string is built.
            Assert.Equal(RETURN_CODE.CLR_ROUTINE_CA_FAIL, SMFG.SMFG_SetCRL(new string[6], ref strResponse));
            Assert.Equal("ERROR: No Data Obtained!", strResponse);

            // "XYZ1" is not hex, so building the command string fails. sentCount still covers both
            // calls, since neither one sent a frame.
            Assert.Equal(RETURN_CODE.PKI_CLR_ROUTINE_CA_CREATE_COMMANDSTRING_FAIL, SMFG.SMFG_SetCRL(new[] { "", "", "", "", "", "XYZ1" }, ref strResponse));
            Assert.Equal(0, sentCount());
        }

        [Fact]
        public void GetDeviceNonce_AsksByIDTGAndSerialOnVP5350AndByCommand0136Elsewhere()
        {
            byte[] nonce = null;
            attach(P.DEVICE_PROTOCOL_VP5350);
            reply(0xA1, 0xB2);
            Assert.Equal(ok, SMFG.GetDeviceNonce(serial, ref nonce));
            Assert.Equal("49445447" + serialHex, sent(0));
            Assert.Equal(new byte[] { 0xA1, 0xB2 }, nonce);

            attach(P.DEVICE_PROTOCOL_VP3300);
            reply(0xC3);
            reply(0xD4);
            reply(0xE5);
            // Each call consumes one queued reply in order, so nonce ends as the last reply, 0xE5.
            // The three frames show which request each call sent.
            Assert.Equal(ok, SMFG.GetDeviceNonceSpectrumPro(serial, ref nonce));
            Assert.Equal(ok, SMFG.SMFG_GetDeviceNonceIDG(serial, ref nonce));
            Assert.Equal(ok, SMFG.SMFG_GetDeviceNonceNGA(serial, ref nonce));
            Assert.Equal(new[] { "0136", "5236", "49445447" + serialHex }, new[] { sent(0), sent(1), sent(2) });
            Assert.Equal(new byte[] { 0xE5 }, nonce);
        }

        [Fact]
        public void MasterReset_SignsNonceSerialAndCommandThenSendsTheSignature()
        {
            attach(P.DEVICE_PROTOCOL_VP3300);
            reply(0x1A, 0x2B, 0x3C);
            reply();

            Assert.Equal(ok, SMFG.MasterReset(serial, "", ref dataTosign, ref signdata, ref strResponse));
            // The signed text joins the nonce from the first reply, the serial number's hex, and
            // "2100" and "0100" in that order.
            Assert.Equal("1A2B3C" + serialHex + "2100" + "0100", dataTosign);
            Assert.Matches("^([0-9A-F]{2})+$", signdata);
            // The second frame carries the signature as its one parameter. The empty reply queued
            // second answers it.
            Assert.Equal("2101" + param(signdata), sent(1));
        }

        [Fact]
        public void SendCommandUsingNonce_SignsFileContentLastAndSendsItBeforeTheSignature()
        {
            attach(P.DEVICE_PROTOCOL_VP3300);
            reply();

            // The nonce is passed in, so no nonce is read and the signed command is the only
            // frame. The file content is signed last but sent before the signature.
            Assert.Equal(ok, SMFG.SMFG_SendCommandUsingNonce(new byte[] { 0x21, 0x00 }, new byte[] { 0x57, 0x00 }, new byte[] { 0xA1, 0xB2 }, serial, "C0FFEE", ref dataTosign, ref signdata, ref strResponse));
            Assert.Equal("A1B2" + serialHex + "2100" + "5700" + "C0FFEE", dataTosign);
            Assert.Equal("2157" + param("C0FFEE") + param(signdata), sent(0));
        }

        [Fact]
        public void SetUTCNonce_OnVP3300_SendsTheSigned2152CommandAndReturnsTheReaderStatus()
        {
            attach(P.DEVICE_PROTOCOL_VP3300);
            reply(0x01);
            // The reader's status for the signed command is queued as 0x0105, and the test expects
            // it to come back unchanged as the result.
            IDT_Device.queueReply((RETURN_CODE)0x0105, new byte[0]);

            Assert.Equal((RETURN_CODE)0x0105, SMFG.SetUTCNonce(serial, "", ref dataTosign, ref signdata, ref strResponse));
            Assert.Equal("01" + serialHex + "2100" + "5200", dataTosign);
            Assert.Equal("2152" + param(signdata), sent(1));
        }

        [Fact]
        public void NamedNonceCommands_SendTheirSubCommands()
        {
            attach(P.DEVICE_PROTOCOL_VP3300);
            Func<RETURN_CODE>[] commands =
            {
                () => SMFG.LoadCertificateNonce(serial, "AA", ref dataTosign, ref signdata, ref strResponse),
                () => SMFG.DeleteCertNonce(serial, "AA", ref dataTosign, ref signdata, ref strResponse),
                () => SMFG.SetCRLNonce(serial, "AA", ref dataTosign, ref signdata, ref strResponse),
                () => SMFG.DeleteKeys(serial, "AA", ref dataTosign, ref signdata, ref strResponse),
                () => SMFG.SetParameterNonce(serial, "AA", ref dataTosign, ref signdata, ref strResponse),
                () => SMFG.SetWhiteListNonce(serial, "AA", ref dataTosign, ref signdata, ref strResponse),
                () => SMFG.ClearWhitelistNonce(serial, "AA", ref dataTosign, ref signdata, ref strResponse),
            };
            string[] subCommands = { "50", "55", "53", "56", "57", "58", "59" };
            for (int i = 0; i < commands.Length; i++)
            {
                reply(0x01);
                reply();
                Assert.Equal(ok, commands[i]());
                // Every command reads a nonce and then sends its signed frame, so command i's
                // signed frame is at index 2 * i + 1 in the list of all frames since attach.
                Assert.Equal("21" + subCommands[i] + param("AA") + param(signdata), sent(2 * i + 1));
            }
        }

        [Fact]
        public void DeleteKeys_OnVP5350_SignsAndSendsCommand013D()
        {
            attach(P.DEVICE_PROTOCOL_VP5350);
            reply(0x0C);
            reply(0x82, 0x00);

            Assert.Equal(ok, SMFG.DeleteKeys(serial, "", ref dataTosign, ref signdata, ref strResponse));
            Assert.Equal("0C" + serialHex + "013D", dataTosign);
            // On VP5350 the signed text ends in "013D" with no nonce-command suffix, and the
            // signed frame is expected to start with 013D.
            Assert.StartsWith("013D00", sent(1));
        }

        [Fact]
        public void CommandsForAServiceUser_SignOnlyForThatUser()
        {
            attach(P.DEVICE_PROTOCOL_VP3300);
            reply(0x01);
            reply();
            Assert.Equal(ok, SMFG.LoadCertificateNonce_WithUser(false, SigningFixture.User, SigningFixture.Password, serial, "C0FFEE", ref dataTosign, ref signdata, ref strResponse));
            Assert.Equal("01" + serialHex + "2100" + "5000" + "C0FFEE", dataTosign);
            // isTest false with the right user name and password: the signature comes back and is
            // sent as the last parameter.
            Assert.Equal("2150" + param("C0FFEE") + param(signdata), sent(1));

            attach(P.DEVICE_PROTOCOL_VP3300);
            reply(0x01);
            reply();
            signdata = "";
            // A wrong password gives an empty signature, so the command stops after the nonce
            // read, as sentCount of 1 shows.
            Assert.NotEqual(ok, SMFG.MasterResetWithUser(true, SigningFixture.User, "wrong", serial, "", ref dataTosign, ref signdata, ref strResponse));
            Assert.Equal("ERROR: Unknown user name or wrong password.", strResponse);
            Assert.Equal(1, sentCount());

            attach(P.DEVICE_PROTOCOL_NGA);
            reply(0x01);
            // The 0x56, 0x00 reply stays queued because the NGA path, too, stops after the nonce
            // read; attach clears it again before the next part.
            reply(0x56, 0x00);
            Assert.NotEqual(ok, SMFG.MasterResetWithUser(true, SigningFixture.User, "wrong", serial, "", ref dataTosign, ref signdata, ref strResponse));
            // On NGA the service's message is expected at the end of the response, followed by
            // "\r\n".
            Assert.EndsWith("Unknown user name or wrong password.\r\n", strResponse);
            Assert.Equal(1, sentCount());

            string response = "";
            // This direct signing call, with the right password, is expected to return the
            // signature itself.
            Assert.Equal(ok, SMFG.pki_SecureMFGWithUser(false, SigningFixture.User, SigningFixture.Password, new byte[] { 1 }, serial, ref signdata, ref response));
            Assert.NotEmpty(signdata);
        }

        [Fact]
        public void MasterResetWithUser_OnAnUnknownProtocol_SendsTheFixedCommandOfTheDeviceType()
        {
            // With the protocol unknown, no nonce is read. The test expects one fixed frame chosen
            // by the device type, which is compared as a whole.
            attach(P.DEVICE_PROTOCOL_UNKNOWN, IDT_DEVICE_Types.IDT_DEVICE_BT_EASYTAP);
            reply();
            Assert.Equal(ok, SMFG.MasterResetWithUser(false, SigningFixture.User, SigningFixture.Password, serial, "", ref dataTosign, ref signdata, ref strResponse));
            Assert.Equal("9901000001024511B3BF25C43C3496F9FCEB6582D900FD13737614F9C30AEF8A51B4AD38C75ED3F9", sent(0));

            attach(P.DEVICE_PROTOCOL_UNKNOWN, IDT_DEVICE_Types.IDT_DEVICE_USB_SHUTTLE);
            reply();
            Assert.Equal(ok, SMFG.MasterResetWithUser(false, SigningFixture.User, SigningFixture.Password, serial, "", ref dataTosign, ref signdata, ref strResponse));
            Assert.Equal("990100000102451400000000000002FAA5960080C73DD800060300010B49444720555344303031", sent(0));
        }

        [Fact]
        public void LoadCertificateTimestamp_WithUser_OnVP5350_SignsTimesAndCertificate()
        {
            attach(P.DEVICE_PROTOCOL_VP5350);
            reply(0x82, 0x00);

            Assert.Equal(ok, SMFG.LoadCertificateTimestamp_WithUser(false, SigningFixture.User, SigningFixture.Password, serial, "C0FFEE", ref dataTosign, ref signdata, ref strResponse));
            // The signed text starts with "0135" and the parameter's four-digit length, so the
            // time text begins at offset 8. Its 20 hex digits are 10 bytes.
            string times = dataTosign.Substring(8, 20);
            Assert.Equal("0135" + param(times) + param("C0FFEE"), dataTosign);
            // No nonce is read on this path, so the frame is the signed text itself with the
            // signature appended as one more parameter.
            Assert.Equal(dataTosign + param(signdata), sent(0));
        }

        [Fact]
        public void SetWhiteListTimeStamp_OnVP5350_SignsCommandThenTwoYearWindowThenFile()
        {
            attach(P.DEVICE_PROTOCOL_VP5350);
            reply();

            Assert.Equal(ok, SMFG.SetWhiteListTimeStamp(serial, "A1B2", ref dataTosign, ref signdata, ref strResponse));
            Assert.StartsWith("21005800", dataTosign);
            Assert.EndsWith("A1B2", dataTosign);
            // The two times follow the 8-character head as 14-digit yyyyMMddHHmmss texts, at
            // offsets 8 and 22.
            DateTime from = DateTime.ParseExact(dataTosign.Substring(8, 14), "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            DateTime to = DateTime.ParseExact(dataTosign.Substring(22, 14), "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            Assert.InRange((DateTime.UtcNow - from).TotalMinutes, -1, 1);
            // The window is expected to be 730 days, compared to 3 decimal places.
            Assert.Equal(730, (to - from).TotalDays, 3);
            // The two times are sent as one parameter of 28 digits taken as hex, 14 bytes,
            // followed by the file and the signature.
            Assert.Equal("2158" + param(dataTosign.Substring(8, 28)) + param("A1B2") + param(signdata), sent(0));
        }

        [Fact]
        public void LoadCertificateTimestamp_OnVP5350_ReportsAReaderErrorInHex()
        {
            attach(P.DEVICE_PROTOCOL_VP5350);
            // A 128-byte reply that starts with 0x80 carries the status 0x6401 in its next two
            // bytes.
            reply(bytes(128, 0x80, 0x64, 0x01));

            Assert.Equal((RETURN_CODE)0x6401, SMFG.LoadCertificateTimestamp(serial, "C0FFEE", ref dataTosign, ref signdata, ref strResponse));
            Assert.Contains("Load Certificate (6401)", strResponse);
        }

        [Fact]
        public void MasterResetNGA_SignsNonceSerialAndCommand1045()
        {
            attach(P.DEVICE_PROTOCOL_NGA);
            reply(0xA1, 0xB2);
            reply(0x56, 0x00);

            Assert.Equal(ok, SMFG.MasterResetNGA(true, serial, "", ref dataTosign, ref signdata, ref strResponse));
            Assert.Equal("A1B2" + serialHex + "104500", dataTosign);
            // The signed frame starts with the command and then the signature's two-byte length.
            Assert.StartsWith("104500" + "0080", sent(1));
            // The response text is expected to be the reader's second reply as hex.
            Assert.Equal("5600", strResponse);
        }

        [Fact]
        public void MasterResetNGA_ReportsAReaderErrorInHex()
        {
            attach(P.DEVICE_PROTOCOL_NGA);
            reply(0xA1);
            // The 128-byte reply starting with 0x80 is read as status 0x1234. It answers the
            // signed frame, after the one-byte nonce.
            reply(bytes(128, 0x80, 0x12, 0x34));

            Assert.Equal((RETURN_CODE)0x1234, SMFG.MasterResetNGA(false, serial, "", ref dataTosign, ref signdata, ref strResponse));
            Assert.Contains("ERROR: device_sendDataCommand Master Reset (1234)", strResponse);
        }

        [Fact]
        public void StartSecureTask_SendsCommand0520()
        {
            attach(P.DEVICE_PROTOCOL_VP5350);
            reply();
            Assert.Equal(ok, SMFG.StartSecureTask(ref strResponse));
            Assert.Equal("0520", sent(0));

            Assert.Equal(RETURN_CODE.FAIL_RC, SMFG.StartSecureTask(ref strResponse));
            Assert.StartsWith("ERROR: device_sendDataCommand_ext (F001)", strResponse);
        }

        [Fact]
        public void Commands_RefuseTheReadersTheyDoNotServe()
        {
            byte[] cert = null;
            string[] crl = { "", "", "", "", "", "AA" };
            RETURN_CODE fail = RETURN_CODE.FAIL_RC;
            // refused attaches a fresh reader with nothing queued and then requires that no frame
            // was sent, so each protocol must be turned away before any exchange.
            refused(P.DEVICE_PROTOCOL_NGA, fail, () => SMFG.SMFG_SetCRL(crl, ref strResponse));
            refused(P.DEVICE_PROTOCOL_VP3300, fail, () => SMFG.SMFG_RemoveCRL(crl, ref strResponse));
            refused(P.DEVICE_PROTOCOL_UNKNOWN, fail, () => SMFG.SMFG_SendCommandUsingNonce(new byte[2], new byte[2], new byte[2], serial, "", ref dataTosign, ref signdata, ref strResponse));
            refused(P.DEVICE_PROTOCOL_VP5350, fail, () => SMFG.SetUTCNonce(serial, "", ref dataTosign, ref signdata, ref strResponse));
            refused(P.DEVICE_PROTOCOL_NGA, fail, () => SMFG.MasterReset(serial, "", ref dataTosign, ref signdata, ref strResponse));
            refused(P.DEVICE_PROTOCOL_NGA, fail, () => SMFG.LoadCertificateNonce(serial, "", ref dataTosign, ref signdata, ref strResponse));
            refused(P.DEVICE_PROTOCOL_VP3300, fail, () => SMFG.SMFG_SendCommandTimestamp(new byte[2], new byte[2], serial, "", ref dataTosign, ref signdata, ref strResponse));
            refused(P.DEVICE_PROTOCOL_VP3300, fail, () => SMFG.SetWhiteListTimeStamp(serial, "", ref dataTosign, ref signdata, ref strResponse));
            refused(P.DEVICE_PROTOCOL_VP3300, fail, () => SMFG.MasterResetNGA(false, serial, "", ref dataTosign, ref signdata, ref strResponse));
            refused(P.DEVICE_PROTOCOL_NGA, fail, () => SMFG.StartSecureTask(ref strResponse));
            refused(P.DEVICE_PROTOCOL_VP3300, fail, () => SMFG.GetCACert(3000, ref cert, ref strResponse));

            // The nonce path reads the nonce before it refuses the VP5350.
            attach(P.DEVICE_PROTOCOL_VP5350);
            reply(0x01);
            Assert.Equal(fail, SMFG.SMFG_SendCommandNonce(new byte[2], new byte[2], serial, "", ref dataTosign, ref signdata, ref strResponse));
            // The only frame is the nonce read; the command frame is never sent.
            Assert.Equal(1, sentCount());
        }

        [Fact]
        public void SignedCommands_StopOnAReaderErrorOrAMissingSignature()
        {
            attach(P.DEVICE_PROTOCOL_VP3300);
            // The nonce read itself fails with reader status 0x0A01. That status is returned as
            // is, and the signing step is never reached.
            IDT_Device.queueReply((RETURN_CODE)0x0A01, new byte[0]);
            Assert.Equal((RETURN_CODE)0x0A01, SMFG.MasterReset(serial, "", ref dataTosign, ref signdata, ref strResponse));
            Assert.Equal(1, sentCount());

            // Empty data gives DATA_BLANK.
            Assert.Equal(RETURN_CODE.PKI_SMFG_ERROR_DATA_BLANK, SMFG.pki_SecureMFG(false, new byte[0], serial, ref signdata, ref strResponse));

            signing.Stop();
            try
            {
                attach(P.DEVICE_PROTOCOL_VP3300);
                reply(0x01);
                signdata = "";
                // With the service down, MasterReset is expected to return DATA_BLANK and a "No
                // Data Obtained!" message after the nonce read, and to send nothing more.
                Assert.Equal(RETURN_CODE.PKI_SMFG_ERROR_DATA_BLANK, SMFG.MasterReset(serial, "", ref dataTosign, ref signdata, ref strResponse));
                Assert.Equal("ERROR: No Data Obtained!", strResponse);
                Assert.Equal(1, sentCount());

                // A direct signing call with no service is expected to return
                // CLR_ROUTINE_CA_SET_TIME_FAIL and an error text longer than its "ERROR: " head.
                Assert.Equal(RETURN_CODE.CLR_ROUTINE_CA_SET_TIME_FAIL, SMFG.pki_SecureMFG(false, new byte[] { 1 }, serial, ref signdata, ref strResponse));
                Assert.StartsWith("ERROR: ", strResponse);
                Assert.True(strResponse.Length > "ERROR: ".Length);
            }
            finally
            {
                // Restarting in finally keeps a signing service running for the other tests of the
                // collection, even when an assertion above fails.
                signing.Start();
            }
        }
    }
}
