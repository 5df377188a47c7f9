/*
 * Mutable record for one communication object: a number, name and description, six behaviour
 * flags, and two size values, a ushort bit count and a short object length. The full constructor
 * sets every field except _transmitFlag, which stays false until it is assigned through
 * TransmitFlag. The parameterless constructor leaves all flags false, the numbers zero and the
 * strings null, for callers that fill the object through the setters. Every property is a plain
 * pass-through with no validation.
 */
namespace Selsatia.HomeServer.Ets4Xml2Hsxml2 {
    internal class ComObject {
        private bool _writeFlag;
        private bool _updateFlag;
        private bool _readOnInitFlag;
        private bool _readFlag;
        private bool _comFlag;
        private bool _transmitFlag;
        /// <summary>
        /// ushort holds the sizes that ConvertValue.ObjectSizeToSizeInBit produces, for example 16
        /// for "2 Bytes" and 0 for LegacyVarData.
        /// </summary>
        private ushort _sizeInBit;
        private short _objectLength;
        private ulong _number;
        private string _name;
        private string _description;


        internal ComObject(
            ulong number, 
            string name, 
            string description,  
            bool writeFlag, 
            bool updateFlag, 
            bool readOnInitFlag, 
            bool readFlag, 
            bool comFlag, 
            ushort sizeInBit, 
            short objectLength) {

            _writeFlag = writeFlag;
            _updateFlag = updateFlag;
            _readOnInitFlag = readOnInitFlag;
            _readFlag = readFlag;
            _comFlag = comFlag;
            _sizeInBit = sizeInBit;
            _objectLength = objectLength;
            _number = number;
            _name = name;
            _description = description;
        }

        internal ComObject() {
            // These assignments repeat the field defaults; _transmitFlag is not listed here but is
            // false by default as well.
            _writeFlag = false;
            _updateFlag = false;
            _readOnInitFlag = false;
            _readFlag = false;
            _comFlag = false;            
        }

        internal bool WriteFlag {
            get { return _writeFlag; }
            set { _writeFlag = value; }
        }

        internal bool UpdateFlag {
            get { return _updateFlag; }
            set { _updateFlag = value; }
        }

        internal bool ReadOnInitFlag {
            get { return _readOnInitFlag; }
            set { _readOnInitFlag = value; }
        }

        internal bool ReadFlag {
            get { return _readFlag; }
            set { _readFlag = value; }
        }

        internal bool ComFlag {
            get { return _comFlag; }
            set { _comFlag = value; }
        }

        internal bool TransmitFlag {
            get { return _transmitFlag; }
            set { _transmitFlag = value; }
        }

        internal ushort SizeInBit {
            get { return _sizeInBit; }
            set { _sizeInBit = value; }
        }

        internal short ObjectLength {
            get { return _objectLength; }
            set { _objectLength = value; }
        }

        internal ulong Number {
            get { return _number; }
            set { _number = value; }
        }

        internal string Name {
            get { return _name; }
            set { _name = value; }
        }

        internal string Description {
            get { return _description; }
            set { _description = value; }
        }
    }
}
