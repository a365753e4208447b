/*
 * Collects restaurant, terminal and version facts about the host front into static properties for
 * the rest of the plugin. SetProps fills them in a fixed order. SDK values come first, since they
 * supply the log paths and the CRM id. Next come the SDK version from the plugin log, then the
 * HWID and front process id from the cash server log, and last the dealer name fetched over HTTP
 * using that HWID. Failures in the log and HTTP steps are logged and leave their fields unset or
 * empty instead of throwing.
 */
using Get.Front.SamplePlugin.Abstractions;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using HtmlAgilityPack;

namespace Get.Front.SamplePlugin.Helpers;

internal static class IikoHelper
{
    /// <summary>
    /// Static initializers run on first use of the class, so DependencyInjectionHelper.Initialize
    /// must have run by then or the type fails to initialize.
    /// </summary>
    private static readonly IPluginLogger _logger = DependencyInjectionHelper.GetService<IPluginLogger>();
    private static readonly IReadOnlyList<string> _supportedSdkVersions = PluginContext.Integration.GetSupportedApiVersions(true);
    /// <summary>
    /// Name of the folder holding this assembly; a DLL in ...\Plugins\Sample gives "Sample", which
    /// forms the plugin log file name.
    /// </summary>
    private static readonly string _pluginPathName = Path.GetFileName(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location));

    /// <summary>
    /// Both log paths are set by SetPropsFromSdk and read by the two log scanners, which is why the
    /// SDK step runs first.
    /// </summary>
    private static string _pluginLogFullName;
    private static string _cashServerLogFullName;

    #region Props
    private static Guid _restaurantId;
    public static Guid RestaurantId => _restaurantId;
    
    private static string _restaurantName;
    public static string RestaurantName => _restaurantName;

    private static string _departmentCode;
    public static string DepartmentCode => _departmentCode;
    
    private static string _legalName;
    public static string LegalName => _legalName;
    
    private static string _currency;
    public static string Currency => _currency;

    private static string _companyName;
    public static string CompanyName => _companyName;

    private static int? _crmId;
    public static int? CrmId => _crmId;

    private static string _iikoUid;
    public static string IikoUid => _iikoUid;

    private static Guid _groupId;
    public static Guid GroupId => _groupId;

    private static string _groupName;
    public static string GroupName => _groupName;

    private static string _groupServiceMode;
    public static string GroupServiceMode => _groupServiceMode;

    private static Guid _terminalId;
    public static Guid TerminalId => _terminalId;
    
    private static string _terminalName;
    public static string TerminalName => _terminalName;

    private static bool _isMainTerminal;
    public static bool IsMainTerminal => _isMainTerminal;

    private static string _cultureName;
    public static string CultureName => _cultureName;

    private static CultureInfo _culture;
    public static CultureInfo Culture => _culture;

    private static Version _iikoVersion;
    public static Version IikoVersion
    {
        get
        {
            // Unlike most properties here, this one and CurrentSdkVersion throw until SetProps has
            // filled them, instead of returning a default.
            if (_iikoVersion == null)
            {
                throw new NullReferenceException($"You must first call the {nameof(SetProps)} method");
            }

            return _iikoVersion;
        }
    }

    private static string _currentSdkVersion;
    public static string CurrentSdkVersion
    {
        get
        {
            // Also throws after SetProps if no "Initialized as" line was found in the plugin log,
            // since the field then stays empty.
            if (string.IsNullOrWhiteSpace(_currentSdkVersion))
            {
                throw new NullReferenceException($"You must first call the {nameof(SetProps)} method");
            }

            return _currentSdkVersion;
        }
    }

    public static IReadOnlyList<string> SupportedSdkVersion => _supportedSdkVersions;
    
    private static string _hwid;
    public static string Hwid => _hwid;
    
    private static string _dealerName;
    public static string DealerName => _dealerName;

    private static int _frontProcessId;
    public static int FrontProcessId => _frontProcessId;
    #endregion

    public static async Task SetProps()
    {
        SetPropsFromSdk();
        SetVersionsFromLogFile();
        SetHwidFromLogFile();
        // Runs last because the request needs the HWID set just above; a missing HWID ends in a
        // warning and no dealer name.
        await SetDealerName();
        _logger.Info($"SDK version '{_currentSdkVersion}', HWID '{_hwid}', front process {_frontProcessId}, dealer '{_dealerName}'");
    }

    private static void SetPropsFromSdk()
    {
        var restaurant = PluginContext.Operations.GetHostRestaurant();
        var group = PluginContext.Operations.GetHostTerminalsGroup();
        var terminal = PluginContext.Operations.GetHostTerminal();
        var terminalSettings = PluginContext.Operations.GetHostTerminalSettings();

        // For a data storage path such as C:\x\CashServer\Data this gives C:\x\CashServer\, so
        // both log files are looked up under its Logs folder.
        var dataStoragePath = TrimPath(PluginContext.Integration.GetDataStorageDirectoryPath(), "CashServer");
        _pluginLogFullName = dataStoragePath + $"Logs/plugin-{_pluginPathName}.log";
        _cashServerLogFullName = dataStoragePath + "Logs/cash-server.log";

        _restaurantId = restaurant.DepartmentId;
        _restaurantName = restaurant.Name;

        _groupId = group.Id;
        _groupName = group.Name;
        _groupServiceMode = group.ServiceMode.ToString();

        _terminalId = terminal.Id;
        _terminalName = terminal.Name;

        _isMainTerminal = terminalSettings.IsMainTerminal;
        _cultureName = terminalSettings.UICulture.Name;

        _crmId = restaurant.CrmId;
        _legalName = restaurant.LegalName;
        _currency = restaurant.Currency.ShortName;
        _companyName = restaurant.CompanyName;
        _iikoUid = restaurant.IikoUid;
        _departmentCode = restaurant.DepartmentCode;
        // Version.Parse throws on a malformed version string, and this step has no catch, so
        // SetProps stops there.
        _iikoVersion = Version.Parse(PluginContext.Integration.GetApplicationVersion());
        _culture = terminalSettings.UICulture;
    }

    /// <summary>
    /// Reads the cash server log backwards byte by byte; the HWID sits on the line right after the
    /// one ending in ": {crmId}", and the value after the first colon is taken.
    /// </summary>
    private static void SetHwidFromLogFile()
    {
        // An HWID that was already found is kept, so repeated SetProps calls skip the scan; the
        // front process id is filled only by this same scan.
        if (!string.IsNullOrWhiteSpace(_hwid)) return;

        // Without a CRM id there is no row to match, so the front process id also stays at 0.
        if (!_crmId.HasValue)
        {
            _logger.Warn("Cannot get HWID - crm id is null");
            return;
        }

        try
        {
            // FileShare.ReadWrite lets the file be read while another process has it open for
            // writing.
            using (var fileStream = new FileStream(_cashServerLogFullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (var streamReader = new StreamReader(fileStream, Encoding.UTF8))
                {
                    string currentRow = null;
                    string nextRow = null;

                    fileStream.Seek(0, SeekOrigin.End);
                    long position = fileStream.Length;

                    while (position > 0)
                    {
                        // The pre-decrement steps one byte back; ReadByte then leaves the stream
                        // just past that byte, at the start of the following row.
                        fileStream.Seek(--position, SeekOrigin.Begin);
                        var isNewLine = (char)fileStream.ReadByte() == '\n';

                        if (isNewLine || position == 0)
                        {
                            // The stream is moved by hand, so the reader's buffer is dropped and it
                            // reads the row that starts right after this newline (or the first row).
                            if (!isNewLine)
                                fileStream.Seek(0, SeekOrigin.Begin);
                            streamReader.DiscardBufferedData();
                            currentRow = nextRow;
                            nextRow = streamReader.ReadLine();

                            // The scan runs from the end of the file, so the first match of each is
                            // the newest one and is kept.
                            if (string.IsNullOrWhiteSpace(_hwid) && !string.IsNullOrWhiteSpace(nextRow) && nextRow.Contains($": {_crmId}"))
                            {
                                // currentRow is the row below nextRow in the file: with CRM id 42,
                                // when nextRow is "id: 42" and currentRow is "key: ABC", the HWID
                                // becomes "ABC".
                                if (!string.IsNullOrWhiteSpace(currentRow) && currentRow.Contains(":"))
                                {
                                    // Takes only the text between the first and second colon, so
                                    // "a: b: c" gives "b".
                                    _hwid = currentRow.Split(':')[1].Trim();
                                }
                            }

                            // A row containing "/ParentProcessId=5120 /x" gives 5120; with no
                            // space after the number the rest of the row is taken. Non-numeric
                            // text makes int.Parse throw, which ends the scan through the catch
                            // below.
                            if (_frontProcessId == 0 && !string.IsNullOrWhiteSpace(nextRow) && nextRow.Contains("/ParentProcessId="))
                            {
                                var startIndex = nextRow.IndexOf("/ParentProcessId=") + "/ParentProcessId=".Length;
                                var endIndex = nextRow.IndexOf(' ', startIndex);
                                if (endIndex == -1)
                                {
                                    endIndex = nextRow.Length;
                                }

                                _frontProcessId = int.Parse(nextRow.Substring(startIndex, endIndex - startIndex));
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Any IO or parse error is only logged; values found before it stay set.
            _logger.Error(ex);
        }
    }

    private static void SetVersionsFromLogFile()
    {
        try
        {
            // A version that was already found is kept, so the plugin log is read only until one
            // is found.
            if (!string.IsNullOrWhiteSpace(_currentSdkVersion)) return;

            using (var fileStream = new FileStream(_pluginLogFullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                fileStream.Seek(0, SeekOrigin.End);

                // Reads 1024-byte blocks from the end, prepends each block and re-runs the regex
                // over all text gathered so far; a 2500-byte file is read as bytes 1476–2499, then
                // 452–1475, then 0–451.
                var buffer = new byte[1024];
                long position = fileStream.Length;
                var chunkBuilder = new StringBuilder();

                while (position > 0)
                {
                    var toRead = Math.Min(buffer.Length, position);
                    position -= toRead;

                    fileStream.Seek(position, SeekOrigin.Begin);
                    fileStream.Read(buffer, 0, (int)toRead);

                    var chunk = Encoding.UTF8.GetString(buffer, 0, (int)toRead);
                    chunkBuilder.Insert(0, chunk);

                    var line = chunkBuilder.ToString();

                    //[9/7/2021 2:26:37 PM][INFO][Main] Initialized as V8 plugin
                    //[12/13/2021 2:57:01 PM][INFO][Main] Initialized as v5 plugin
                    if (string.IsNullOrWhiteSpace(_currentSdkVersion))
                    {
                        var regex = new Regex(@"Initialized as (V\d?\w+) plugin", RegexOptions.IgnoreCase);
                        var matches = regex.Matches(line);
                        if (matches.Count > 0)
                        {
                            // The last match in the gathered text is the newest; "Initialized as
                            // V8 plugin" is stored as "v8".
                            _currentSdkVersion = matches[matches.Count - 1].Groups[1].Value.ToLower();
                        }
                    }

                    // SetPropsFromSdk has already set _iikoVersion, so this returns on the first
                    // block that yields a match; with no match the whole file is read.
                    if (!string.IsNullOrWhiteSpace(_currentSdkVersion) && _iikoVersion != null) return;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
        }
    }

    private static async Task SetDealerName()
    {
        // TryGetDealerInfo returns an empty string on every failure, which leads to the warning
        // branch.
        var html = await TryGetDealerInfo();
        if (!string.IsNullOrWhiteSpace(html))
        {
            // An empty h1 or a parse failure still overwrites _dealerName, with an empty string.
            _dealerName = GetDealerName(html);
        }
        else
        {
            _logger.Warn("Cannot set dealer name");
        }
    }

    private static async Task<string> TryGetDealerInfo()
    {
        try
        {
            if (string.IsNullOrWhiteSpace(_hwid))
            {
                // Thrown only to reach the shared catch, which logs it and returns an empty
                // string.
                throw new Exception("Cannot get dealer info - hwid is null");
            }

            // The CRM id and HWID are sent as the crmId and salt query values of the partners
            // address.
            var uri = $"{SettingsHelper.PartnersUrl}?crmId={_crmId}&salt={_hwid}";
            using (var client = new HttpClient())
            {
                var response = await client.GetAsync(uri);
                // The body is read before the status check so that it can go into the error
                // message.
                var result = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception($"Send request error. Status code '{response.StatusCode}' - {result}");
                }

                return result;
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
            return string.Empty;
        }
    }

    private static string GetDealerName(string html)
    {
        try
        {
            var doc = new HtmlDocument();
            doc.LoadHtml(html);
            // HtmlAgilityPack's SelectNodes returns null when nothing matches, hence the
            // null-conditional before FirstOrDefault; the first h1 in document order is used.
            var node = doc.DocumentNode.SelectNodes("//h1")?.FirstOrDefault()
                ?? throw new Exception("Not a single node with the “h1” tag in the html.");

            return node.InnerText;
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
            return string.Empty;
        }
    }

    private static string TrimPath(string path, string folderName)
    {
        // LastIndexOf picks the last occurrence, and any substring match counts. When the name is
        // absent, the path comes back unchanged and gets no trailing backslash.
        var index = path.LastIndexOf(folderName);
        if (index != -1)
        {
            return path.Substring(0, index + folderName.Length) + "\\";
        }
        else
        {
            return path;
        }
    }
}
