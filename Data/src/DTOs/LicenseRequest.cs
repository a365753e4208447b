/*
 * Builds the body of a license check, which RepositoryExternalServiceClient.TryCheckLicense posts
 * as JSON. The properties have private setters, so values are set only through the fluent Add
 * methods, each of which fills one group of fields and returns the same instance so calls can
 * chain. Any group never added keeps the defaults of its field types. Because the client
 * serializes with NullValueHandling.Ignore and DefaultValueHandling.Ignore, those defaults do not
 * appear in the body. For example, a Guid.Empty id, a false IsMainTerminal, a zero LicenseId and a
 * null CrmId are all left out. Date has no setter and is computed on each read.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Data.DTOs
{
    public class LicenseRequest
    {
        /// <summary>
        /// The JSON names come from JsonProperty and are not derived from the C# names, so renaming
        /// a property does not change the JSON.
        /// </summary>
        [JsonProperty("restaurantId")]
        public Guid RestaurantId { get; private set; }
        [JsonProperty("restaurantName")]
        public string RestaurantName { get; private set; }
        [JsonProperty("departmentCode")]
        public string DepartmentCode { get; private set; }
        [JsonProperty("legalName")]
        public string LegalName { get; private set; }
        [JsonProperty("currency")]
        public string Currency { get; private set; }
        [JsonProperty("crmId")]
        public int? CrmId { get; private set; }
        /// <summary>
        /// CompanyName is sent under "iikoLicenseName".
        /// </summary>
        [JsonProperty("iikoLicenseName")]
        public string CompanyName { get; private set; }
        /// <summary>
        /// IikoUid is sent under "iikoLicenceId", spelled with "ce".
        /// </summary>
        [JsonProperty("iikoLicenceId")]
        public string IikoUid { get; private set; }
        [JsonProperty("hwid")]
        public string Hwid { get; private set; }
        [JsonProperty("dealerName")]
        public string DealerName { get; private set; }
        [JsonProperty("groupId")]
        public Guid GroupId { get; private set; }
        [JsonProperty("groupName")]
        public string GroupName { get; private set; }
        [JsonProperty("groupServiceMode")]
        public string GroupServiceMode { get; private set; }
        [JsonProperty("terminalId")]
        public Guid TerminalId { get; private set; }
        [JsonProperty("terminalName")]
        public string TerminalName { get; private set; }
        [JsonProperty("isMainTerminal")]
        public bool IsMainTerminal { get; private set; }
        [JsonProperty("cultureName")]
        public string CultureName { get; private set; }
        [JsonProperty("pluginName")]
        public string PluginName { get; private set; }
        [JsonProperty("licenseId")]
        public int LicenseId { get; private set; }
        [JsonProperty("iikoVersion")]
        public string IikoVersion { get; private set; }
        [JsonProperty("sdkVersion")]
        public string SdkVersion { get; private set; }
        [JsonProperty("mainPluginVersion")]
        public string MainPluginVersion { get; private set; }
        [JsonProperty("updatePluginVersion")]
        public string UpdatePluginVersion { get; private set; }
        [JsonProperty("instancePluginVersion")]
        public string InstancePluginVersion { get; private set; }
        /// <summary>
        /// Null unless AddAdditionalInfo is called, and a null value is omitted from the posted
        /// body.
        /// </summary>
        [JsonProperty("additionalInfo")]
        public Dictionary<string, object>? AdditionalInfo { get; private set; }

        /// <summary>
        /// Computed with DateTime.Now each time it is read, so every serialization stamps the local
        /// time of that moment. Having no setter, it is not set by deserialization.
        /// </summary>
        [JsonProperty("date")]
        public DateTime Date
        {
            get
            {
                return DateTime.Now;
            }
        }

        /// <summary>
        /// Sets the host fields: version, CRM id, company name, UID, hardware id and dealer.
        /// </summary>
        public LicenseRequest AddRmsInfo(int? crmId, string iikoUid, string iikoVersion, string companyName, string dealerName, string hwid)
        {
            IikoVersion = iikoVersion;
            CrmId = crmId;
            CompanyName = companyName;
            IikoUid = iikoUid;
            Hwid = hwid;
            DealerName = dealerName;
            return this;
        }
        /// <summary>
        /// Sets the restaurant id, name, department code, legal name and currency.
        /// </summary>
        public LicenseRequest AddRestourantInfo(Guid restaurantId, string restaurantName, string departmentCode,
            string legalName, string currency)
        {
            RestaurantId = restaurantId;
            RestaurantName = restaurantName;
            DepartmentCode = departmentCode;
            LegalName = legalName;
            Currency = currency;
            return this;
        }
        /// <summary>
        /// Sets the group id, name and service mode.
        /// </summary>
        public LicenseRequest AddGroupInfo(Guid groupId, string groupName, string groupServiceMode)
        {
            GroupId = groupId;
            GroupName = groupName;
            GroupServiceMode = groupServiceMode;
            return this;
        }
        /// <summary>
        /// Sets the terminal id, name, main-terminal flag and culture name.
        /// </summary>
        public LicenseRequest AddTerminalInfo(Guid terminalId, string terminalName, bool isMainTerminal,
            string cultureName)
        {
            TerminalId = terminalId;
            TerminalName = terminalName;
            IsMainTerminal = isMainTerminal;
            CultureName = cultureName;
            return this;
        }
        /// <summary>
        /// Sets the plugin name, license id, SDK version and the three plugin versions. The
        /// versions are strings here and are sent as given, without padding.
        /// </summary>
        public LicenseRequest AddPluginInfo(string pluginName, int licenseId, string sdkVersion,
            string mainPluginVersion, string updatePluginVersion, string instancePluginVersion)
        {
            PluginName = pluginName;
            LicenseId = licenseId;
            SdkVersion = sdkVersion;
            MainPluginVersion = mainPluginVersion;
            UpdatePluginVersion = updatePluginVersion;
            InstancePluginVersion = instancePluginVersion;
            return this;
        }
        /// <summary>
        /// Stores the given dictionary reference as it is.
        /// </summary>
        public LicenseRequest AddAdditionalInfo(Dictionary<string, object> additionalInfo)
        {
            AdditionalInfo = additionalInfo;
            return this;
        }
    }
}
