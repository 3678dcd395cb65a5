/*
 * Turns a UrlZone into the registry subkey named by its number and returns the first DisplayName
 * string found there, asking the user hive before the machine hive; Dispose has nothing to
 * release.
 */
using System;
using Microsoft.Win32;

namespace ReportingSubsystem
{
    public enum UrlZone
    {
        LocalMachine = 0,
        Intranet = 1,
        Trusted = 2,
        Internet = 3,
        Untrusted = 4
    }

    public class ZoneAttributes
    {
        public string DisplayName;
    }

    /// <summary>
    /// Reads the attributes of the security zones where Windows keeps them: the current user's
    /// settings first, then the machine's.
    /// </summary>
    public class InternetZoneManager : IDisposable
    {
        private const string ZonesKeyName = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings\Zones\";

        public ZoneAttributes GetZoneAttributes(UrlZone zone)
        {
            // Values outside the enum, such as (UrlZone)7, skip the lookup and go straight to the
            // ArgumentException.
            if (Enum.IsDefined(typeof(UrlZone), zone))
            {
                foreach (RegistryKey hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
                {
                    // The subkey name is the key path plus the zone's number, so Internet opens
                    // Zones\3.
                    using (RegistryKey zoneKey = hive.OpenSubKey(ZonesKeyName + (int)zone))
                    {
                        // A missing subkey, or a DisplayName that is absent or not a string, gives
                        // null and moves on to the next hive. If neither hive has one, a defined
                        // zone also ends in the ArgumentException.
                        string displayName = zoneKey == null ? null : zoneKey.GetValue("DisplayName") as string;
                        if (displayName != null)
                        {
                            return new ZoneAttributes { DisplayName = displayName };
                        }
                    }
                }
            }

            throw new ArgumentException(string.Format("Unknown URL zone {0}", (int)zone), "zone");
        }

        public void Dispose()
        {
        }
    }
}
