namespace SelnoLor
{
    /// <summary>
    /// Management sub-commands of the secure-key readers, as hex text of one byte.
    /// </summary>
    public class MPISecurityDefs
    {
        public const string ITP_SubCommand_ResetDevice = "52";
        public const string ITP_SubCommand_SetRTC = "53";
        public const int CALCULATE_MAC = 0;
    }
}
