namespace SelnoLor
{
    /// <summary>
    /// Manufacturing command codes, as hex text of one byte, with the MAC flags and the texts that
    /// UMFG uses.
    /// </summary>
    public class SPIMFGDefs
    {
        public const string SPI_Command_MFG_CMD3 = "05";
        public const string SPI_SubCommand_Master_Reset = "01";
        public const string SPI_SubCommand_MFGStartSecureTask = "20";
        public const string SPI_SubCommand_MFGActivateLock = "40";
        public const string SPI_SubCommand_MFGSetSerialNumber = "41";
        public const string SPI_SubCommand_MFGSetDeviceInitialMode = "42";
        public const string SPI_SubCommand_MFGActivateDeviceSecurity = "43";
        public const string ITP_SubCommand_MfgActivateDevicdeSecurity = "43";
        public const string SPI_SubCommand_MFGLoadCert = "50";
        public const string SPI_SubCommand_MFGValidateCertTree = "51";
        public const string SPI_SubCommand_MFGSetRTC = "52";

        public const string ITP_Command_Management = "60";
        public const string ITP_Command_MAC = "61";

        // NGA framing: the command 'V', then the manufacturing sub-command 'M' or the reset 'R'.
        public const string NGA_sCommand_V = "56";
        public const string NGA_sSubCommand = "4D";
        public const string NGA_sSubCommandResetDevice = "52";
        public const byte NGA_SPI_LoadCert = 0x50;

        /// <summary>
        /// The whole NGA set-serial-number command; the serial number's hex follows it.
        /// </summary>
        public const string SPI_Command_SetSerialNumber = NGA_sCommand_V + NGA_sSubCommand + SPI_SubCommand_MFGSetSerialNumber;

        public const int CALCULATE_MAC = 0;
        public const int NGA_MAC = 0;
        public const int ITP_MAC = 0;

        /// <summary>
        /// Hex text that marks a successful reply.
        /// </summary>
        public const string NGA_SUCCESS_RESPONSE_OK_SPI = "9000";

        public const string MFG_StartSecureTask = "Start Secure Task ";
        public const string MFG_EndSecureTask = "End Secure Task ";
    }
}
