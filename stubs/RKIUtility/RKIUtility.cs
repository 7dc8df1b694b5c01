// Stand-in for the RKI command-string helper (namespace RKIUtility), with only the members that
// SelnoLor calls. It builds hex text: the command and sub-command, then each parameter with its
// length (two bytes, high byte first) in front, then, with sign data, the signature the same way.
using System;
using System.Linq;

namespace RKIUtility
{
    public class RKI
    {
        public bool createCommandString(string[] rki_params, string command, string subCommand, ref string commandString)
        {
            string reason = "";
            return CommandHelper.build(even(command) + even(subCommand), rki_params, ref commandString, ref reason);
        }

        /// <summary>
        /// The data that gets signed: the same text as createCommandString.
        /// </summary>
        public bool createSignCommandString(string[] rki_params, string command, string subCommand, ref string dataToSign)
        {
            return createCommandString(rki_params, command, subCommand, ref dataToSign);
        }

        /// <summary>
        /// The command that carries the signature, as the last parameter.
        /// </summary>
        public bool createSignCommandStringWithSignData(string[] rki_params, string command, string subCommand, ref string commandString, string signData)
        {
            string[] withSignature = (rki_params ?? new string[0]).Concat(new string[] { signData }).ToArray();
            return createCommandString(withSignature, command, subCommand, ref commandString);
        }

        private static string even(string hex)
        {
            hex = hex ?? "";
            return hex.Length % 2 == 0 ? hex : "0" + hex;
        }
    }

    public class CommandHelper
    {
        public bool create_IDGCommandString(string[] rki_params, ref string commandString, ref string strResponse)
        {
            return build("", rki_params, ref commandString, ref strResponse);
        }

        internal static bool build(string head, string[] rki_params, ref string commandString, ref string reason)
        {
            string result = head;
            foreach (string param in rki_params ?? new string[0])
            {
                string value = param ?? "";
                if (value.Length % 2 != 0 || !value.All(Uri.IsHexDigit))
                {
                    reason = "ERROR: parameter is not hex text: " + value;
                    return false;
                }
                result += (value.Length / 2).ToString("X4") + value;
            }
            commandString = result;
            return true;
        }
    }
}
