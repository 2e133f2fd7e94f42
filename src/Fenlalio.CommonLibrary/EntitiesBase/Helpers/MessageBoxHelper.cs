/*
 * Recognizes address strings by splitting them on colons and reads their second part. Each
 * IsAddress check demands an exact part count, the type letter first, and no empty part. The Get
 * readers check nothing: on a string without a colon, Split gives one part and index 1 throws
 * IndexOutOfRangeException. They therefore rely on a matching check having passed.
 */
using System.Linq;

namespace Fenlalio.CommonLibrary.EntitiesBase.Helpers
{
    /// <summary>
    /// Reads the address forms: company "C:companyCode", user "U:companyCode:userCode" and
    /// procedure "P:releaseCode:procedureCode".
    /// </summary>
    public static class MessageBoxHelper
    {
        public static bool IsAddressCompanyType(string address)
        {
            return IsAddressOfType(address, "C", 2);
        }

        public static string GetCompanyCodeFromCompanyAddress(string address)
        {
            return address.Split(':')[1];
        }

        public static bool IsAddressUserType(string address)
        {
            return IsAddressOfType(address, "U", 3);
        }

        public static string GetCompanyCodeFromUserAddress(string address)
        {
            return address.Split(':')[1];
        }

        public static bool IsAddressProcessType(string address)
        {
            return IsAddressOfType(address, "P", 3);
        }

        public static string GetReleaseCodeFromProcedureAddress(string address)
        {
            return address.Split(':')[1];
        }

        private static bool IsAddressOfType(string address, string type, int partCount)
        {
            var parts = address.Split(':');
            // For example, "U:ACME:jdoe" gives three non-empty parts with U first, so it is a user
            // address. "C:ACME:" gives three parts, one of them empty, so it fails the company
            // check, which needs exactly two parts.
            return parts.Length == partCount && parts[0] == type && parts.All(part => part.Length > 0);
        }
    }
}
