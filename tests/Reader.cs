using System;
using System.Linq;
using IDTechSDK;
using PKIWebService;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The tests share the stand-in reader and the signing stand-in, so they run one at a time.
    /// </summary>
    [CollectionDefinition("reader")]
    public class ReaderCollection : ICollectionFixture<SigningFixture>
    {
    }

    /// <summary>
    /// Runs the signing stand-in at the address that App.config gives the library.
    /// </summary>
    public class SigningFixture : IDisposable
    {
        public const string User = "operator";
        public const string Password = "secret";
        private SigningService service;

        public SigningFixture()
        {
            Start();
        }

        public void Start()
        {
            service = new SigningService("http://localhost:8741/", User, Password);
            service.Start();
        }

        public void Stop()
        {
            service.Stop();
        }

        public void Dispose()
        {
            service.Stop();
        }
    }

    [Collection("reader")]
    public abstract class ReaderTests
    {
        protected const RETURN_CODE ok = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        protected const string serial = "12345678";
        protected const string serialHex = "3132333435363738";

        protected static void attach(DEVICE_PROTOCOL_Types protocol, IDT_DEVICE_Types type = IDT_DEVICE_Types.IDT_DEVICE_UNKNOWN)
        {
            IDT_Device.attachReader(protocol, type);
        }

        protected static void reply(params byte[] bytes)
        {
            IDT_Device.queueReply(ok, bytes);
        }

        protected static byte[] bytes(int length, byte first, params byte[] then)
        {
            byte[] buffer = new byte[length];
            buffer[0] = first;
            Array.Copy(then, 0, buffer, 1, then.Length);
            return buffer;
        }

        protected static string sent(int index)
        {
            return Common.getHexStringFromBytes(IDT_Device.sentFrames()[index]);
        }

        protected static int sentCount()
        {
            return IDT_Device.sentFrames().Count;
        }

        /// <summary>
        /// The command, on this protocol, answers expected and sends nothing to the reader.
        /// </summary>
        protected static void refused(DEVICE_PROTOCOL_Types protocol, RETURN_CODE expected, Func<RETURN_CODE> command)
        {
            attach(protocol);
            Assert.Equal(expected, command());
            Assert.Equal(0, sentCount());
        }

        /// <summary>
        /// A parameter as the command strings carry it: its length in two bytes, then the hex.
        /// </summary>
        protected static string param(string hex)
        {
            return (hex.Length / 2).ToString("X4") + hex;
        }
    }
}
