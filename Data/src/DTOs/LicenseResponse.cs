/*
 * Holds the license type from a license-check reply. The enum is read from its name string through
 * the converter on LicenseType.
 */
using Data.Enums;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Data.DTOs
{
    public class LicenseResponse
    {
        public LicenseType Type { get; set; }
    }
}
