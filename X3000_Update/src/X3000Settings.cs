/*
 * Plain data holders describe one update run: run-wide options, a list of per-installation
 * property sets, and a list of client machines for each installation. Constructors create empty
 * lists, so a fresh instance can be filled by adding items without null checks.
 */
using System.Collections.Generic;

namespace X3000_Update
{
    public class X3000UpdateSettings
    {
        public string NewVersionLong { get; set; }
        public bool IsBetaUpdate { get; set; }
        public bool Backup { get; set; }
        public bool Download { get; set; }
        public string UpdateZipFileName { get; set; }
        public bool IsLogLevelDebug { get; set; }
        public bool PortalSync { get; set; }
        public string HaendlerEmail { get; set; }

        /// <summary>
        /// Holds one entry per installation to update; it is empty, not null, after construction.
        /// </summary>
        public List<X3000Properties> KassaProperties { get; set; }

        public X3000UpdateSettings()
        {
            KassaProperties = new List<X3000Properties>();
        }
    }

    public class X3000Properties
    {
        public string CurrentVersionLong { get; set; }
        public string Kassenverzeichnis { get; set; }
        public string ServiceName { get; set; }
        public string Lizenzname { get; set; }
        public int Kundennummer { get; set; }
        public int Zeilennummer { get; set; }
        public bool HasOMMax { get; set; }
        public bool HasOMSolEmulation { get; set; }
        public bool HasMobileKasse { get; set; }
        /// <summary>
        /// Lists this installation's client machines, each with its own IsWKCSetup flag next to the
        /// installation-level one.
        /// </summary>
        public List<ClientSettings> Clients { get; set; }
        public bool IsMain { get; set; }
        public bool IsWKCSetup { get; set; }

        public X3000Properties()
        {
            Clients = new List<ClientSettings>();
        }
    }

    public class ClientSettings
    {
        public string Machinename { get; set; }
        public bool IsWKCSetup { get; set; }
    }
}
