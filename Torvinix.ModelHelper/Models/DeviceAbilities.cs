namespace Torvinix.ModelHelper.Models
{
    /// <summary>
    /// The counts are bytes, so each ranges from 0 to 255. The *Supported members are bytes rather
    /// than bools, and this type does not define which values mean supported.
    /// </summary>
    public class DeviceAbilities
    {
        /// <summary>
        /// Number of input ports
        /// </summary>
        public byte maxInputPorts { get; set; }
        /// <summary>
        /// Number of output ports
        /// </summary>
        public byte maxOutputPorts { get; set; }
        /// <summary>
        /// Number of built-in relays, this value
        /// is different from Auxout count
        /// </summary>
        public byte maxRelays { get; set; }
        /// <summary>
        /// Number of readers
        /// </summary>
        public byte maxReaders { get; set; }

        /// <summary>
        /// Number of built-in wired RS-485 channels
        /// </summary>
        public byte maxRS485Channels { get; set; }
        /// <summary>
        /// Camera built-in or not
        /// </summary>
        public byte cameraSupported { get; set; }
        /// <summary>
        /// Tamper port available or not
        /// </summary>
        public byte tamperSupported { get; set; }
        /// <summary>
        /// Wlan port available or not
        /// </summary>
        public byte wlanSupported { get; set; }
        /// <summary>
        /// LCD, brightness and language changing
        /// </summary>
        public byte displaySupported { get; set; }
        /// <summary>
        /// Thermal Camera module
        /// </summary>
        public byte thermalSupported { get; set; }
        /// <summary>
        /// Face Mask Detection
        /// </summary>
        public byte maskSupported { get; set; }
        /// <summary>
        /// FaceExtendedMode has been manually configurated or not
        /// </summary>
        public byte faceExSupported { get; set; }
        /// <summary>
        /// Video Telephone Call
        /// </summary>
        public byte voipExSupported { get; set; }

        public byte rtspSupported { get; set; }

        public byte lfdSupported { get; set; }

        public byte visualQRSupported { get; set; }

        public byte enableLicenseFuncSupported { get; set; }

        public byte osdpStandardCentralSupported { get; set; }
        /// <summary>
        /// support authentication
        /// </summary>
        public AuthSupported authSupported { get; set; }

        public byte extendedMode { get; set; }
    }

    public class AuthSupported
    {
        public byte extendedMode { get; set; }
        public byte credentialsMask { get; set; }
        /// <summary>
        /// A raw byte array whose length this type leaves open, and it may be null.
        /// </summary>
        public byte[] auth { get; set; }
    }

}
