/*
 * Plain data holder with settable properties for a user's identity and address, and for an order's
 * type, loaded units and retry count; it has no logic of its own.
 */
using VGRecoveryServer.Common.Server;

namespace VGRecoveryServer.Common.Client
{
    public class Formula
    {
        //User-Daten
        public string Userkennung { get; set; }
        public string Vorname { get; set; }
        public string Nachname { get; set; }
        public string Strasse { get; set; }
        public string PLZ { get; set; }
        public string Ort { get; set; }

        //Auftrag
        public int TypID { get; set; }
        public string Typtext { get; set; }

        public int LoadedUnits { get; set; }
        public bool NewAccount { get; set; }
        public int RetryCount { get; set; }
        public bool AutoUnits { get; set; }
    }
}
