/*
 * Two plain data holders, NEOBoardInfo and SpectrumInfo, each carry the same five string values
 * and one integer value through get/set properties that only read or write a backing field.
 * Neither class checks, converts or links its values. They are separate types with identical
 * members, so a change made to one class is not carried over to the other.
 */
using System.Web.Services;
using System.Web;
using System.Web.Services.Protocols;
using System.Web.Services.Description;
using System.Xml.Serialization;

namespace PKIWeb{
    public class NEOBoardInfo {
        private string _firmwareVersion;
        private string _applicationVersion;
        private string _msrHead;
        private string _hardwareVersion;
        private string _serialNumber;
        /// <summary>
        /// Any field that is never set keeps its default: null for the strings and 0 for keyType,
        /// since neither the constructor nor any setter assigns anything else.
        /// </summary>
        private int _keyType;

        /// <summary>
        /// The public parameterless constructor and the public get/set properties let serializers
        /// such as XmlSerializer create an instance and then fill it one property at a time.
        /// </summary>
        public NEOBoardInfo() {
        }

        public string firmwareVersion {
            get {
                return this._firmwareVersion;
            }
            set {
                this._firmwareVersion = value;
            }
        }

        public string applicationVersion {
            get {
                return this._applicationVersion;
            }
            set {
                this._applicationVersion = value;
            }
        }

        public string msrHead {
            get {
                return this._msrHead;
            }
            set {
                this._msrHead = value;
            }
        }

        public string hardwareVersion {
            get {
                return this._hardwareVersion;
            }
            set {
                this._hardwareVersion = value;
            }
        }

        public string serialNumber {
            get {
                return this._serialNumber;
            }
            set {
                this._serialNumber = value;
            }
        }

        /// <summary>
        /// Any int is accepted, including negatives, because the setter stores the value as given
        /// with no range check.
        /// </summary>
        public int keyType {
            get {
                return this._keyType;
            }
            set {
                this._keyType = value;
            }
        }
    }

    /// <summary>
    /// Matches NEOBoardInfo member for member but shares no base type or interface with it, so
    /// turning one into the other means copying each property by hand.
    /// </summary>
    public class SpectrumInfo {
        private string _firmwareVersion;
        private string _applicationVersion;
        private string _msrHead;
        private string _hardwareVersion;
        private string _serialNumber;
        private int _keyType;

        public SpectrumInfo() {
        }

        public string firmwareVersion {
            get {
                return this._firmwareVersion;
            }
            set {
                this._firmwareVersion = value;
            }
        }

        public string applicationVersion {
            get {
                return this._applicationVersion;
            }
            set {
                this._applicationVersion = value;
            }
        }

        public string msrHead {
            get {
                return this._msrHead;
            }
            set {
                this._msrHead = value;
            }
        }

        public string hardwareVersion {
            get {
                return this._hardwareVersion;
            }
            set {
                this._hardwareVersion = value;
            }
        }

        public string serialNumber {
            get {
                return this._serialNumber;
            }
            set {
                this._serialNumber = value;
            }
        }

        public int keyType {
            get {
                return this._keyType;
            }
            set {
                this._keyType = value;
            }
        }
    }
}
