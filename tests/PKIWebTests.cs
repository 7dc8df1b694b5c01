/*
 * Checks that two board-record types survive an XmlSerializer round trip. Each record is
 * serialized to text, and that text must hold an expected element and no msrHead element. The copy
 * read back must keep the values that were set.
 */
using System.IO;
using System.Xml.Serialization;
using PKIWeb;
using Xunit;

namespace Tests
{
    public class PKIWebTests
    {
        /// <summary>
        /// expectedElement is matched as plain text, so it can be a whole element with its value,
        /// as for firmwareVersion, or just an opening tag, as for SpectrumInfo.
        /// </summary>
        private static T roundTrip<T>(T record, string expectedElement)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            StringWriter writer = new StringWriter();
            serializer.Serialize(writer, record);
            Assert.Contains(expectedElement, writer.ToString());
            Assert.DoesNotContain("<msrHead", writer.ToString());
            return (T)serializer.Deserialize(new StringReader(writer.ToString()));
        }

        [Fact]
        public void BoardRecords_RoundTripWithLowerCamelElementNames()
        {
            NEOBoardInfo neo = roundTrip(new NEOBoardInfo { firmwareVersion = "1.2", serialNumber = "12345678", keyType = 2 }, "<firmwareVersion>1.2</firmwareVersion>");
            Assert.Equal("12345678", neo.serialNumber);
            Assert.Equal(2, neo.keyType);

            SpectrumInfo spectrum = roundTrip(new SpectrumInfo { hardwareVersion = "B", applicationVersion = "3.0" }, "<SpectrumInfo");
            Assert.Equal("B", spectrum.hardwareVersion);
            Assert.Equal("3.0", spectrum.applicationVersion);
            // keyType is left unset in the record, so the round trip is expected to give back 0.
            Assert.Equal(0, spectrum.keyType);
        }
    }
}
