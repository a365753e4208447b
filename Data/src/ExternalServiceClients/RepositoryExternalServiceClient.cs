/*
 * Implements the service client over a single HttpClient that the instance owns and releases in
 * Dispose. Each call logs its request and response and catches every exception, turning failures
 * into return values. TryCheckLicense posts a compact JSON LicenseRequest and parses the reply
 * only on 202 Accepted. GetJson fetches and deserializes a document, optionally saving the raw
 * text first. TryGetZipFile downloads an archive into a directory and can hand it to ZipFileHalper
 * to extract it and then delete it.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Data.Abstractions;
using Data.DTOs;
using Newtonsoft.Json;
using System.Net;
using Data.Helpers;

namespace Data.ExternalServiceClients
{
    public class RepositoryExternalServiceClient : IExternalServiceClient
    {
        private ILoggerService _logger;

        public RepositoryExternalServiceClient(ILoggerService logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// The client is created with the instance and reused for every call until Dispose.
        /// </summary>
        private HttpClient _httpClient = new HttpClient();

        public async Task<(HttpStatusCode, LicenseResponse)> TryCheckLicense(string requestUrl, 
            LicenseRequest licenseRequest)
        {
            try
            {
                // These settings keep nulls and default values out of the body, so fields never
                // set on the LicenseRequest are not sent at all.
                var serializerSettings = new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    DefaultValueHandling = DefaultValueHandling.Ignore,
                    Formatting = Newtonsoft.Json.Formatting.None
                };

                var jsonString = JsonConvert.SerializeObject(licenseRequest, serializerSettings);

                _logger.Info($"Request [GET] '{requestUrl}' {jsonString}");

                // The body is the JSON string in a StringContent with that class's default media
                // type.
                var content = new StringContent(jsonString);
                var response = await _httpClient.PostAsync(requestUrl, content);
                string responseString = await response.Content.ReadAsStringAsync();

                _logger.Info($"Response [{response.StatusCode}] {responseString}");


                // Only 202 Accepted produces a parsed LicenseResponse. Any other status returns
                // that status with a null response.
                if (response.StatusCode.Equals(HttpStatusCode.Accepted))
                {
                    return (response.StatusCode, JsonConvert.DeserializeObject<LicenseResponse>(responseString));
                }

                return (response.StatusCode, null);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                // On any exception, whether from the network, the reading or the parsing, the
                // error is logged and the method returns HttpStatusCode.RedirectMethod with a null
                // response.
                return (HttpStatusCode.RedirectMethod, null);
            }
        }
        public async Task<T> GetJson<T>(string requestUrl, string saveDumpPath = "")
        {
            try
            {
                _logger.Info($"Request [GET] '{requestUrl}'");

                HttpResponseMessage response = await _httpClient.GetAsync(requestUrl);
                string responseString = await response.Content.ReadAsStringAsync();

                _logger.Info($"Response [{response.StatusCode}] {responseString}");

                if (response.IsSuccessStatusCode)
                {
                    // The raw text is saved before parsing, so the dump exists even if
                    // deserialization then throws.
                    if (!string.IsNullOrWhiteSpace(saveDumpPath))
                    {
                        File.WriteAllText(saveDumpPath, responseString);
                    }
                    return JsonConvert.DeserializeObject<T>(responseString);
                }

                // A non-success status writes no dump and returns default(T), which is null for
                // reference types.
                return default(T);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                // Exceptions from the request, from writing the dump or from parsing also yield
                // default(T), so callers cannot tell a failure from an error status.
                return default(T);
            }
        }

        public async Task<bool> TryGetZipFile(string requestUrl, string zipFileName, string destinationDirectoryName, string extractionDirectoryName = "")
        {
            try
            {
                // The file name is appended after a slash, so "base" and "a.zip" give
                // "base/a.zip".
                requestUrl = $"{requestUrl}/{zipFileName}";

                _logger.Info($"Request to download '{zipFileName}' from '{requestUrl}'");
                HttpResponseMessage response = await _httpClient.GetAsync(requestUrl);

                _logger.Info($"Response of dowloading '{zipFileName}' [{response.StatusCode}]");

                if (response.IsSuccessStatusCode)
                {
                    string zipFilePath = Path.Combine(destinationDirectoryName, zipFileName);
                    // FileMode.Create overwrites an existing file of the same name. The using
                    // block closes the file before extraction opens it.
                    using (var fileStream = new FileStream(zipFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        await response.Content.CopyToAsync(fileStream);
                    }

                    if (!string.IsNullOrWhiteSpace(extractionDirectoryName))
                    {
                        // The archive is deleted once it has been extracted. Errors during
                        // extraction, such as files that already exist, are caught below and the
                        // method returns false.
                        ZipFileHalper.ExtractToDirectory(
                            zipFileFullName: zipFilePath,
                            destinationDirectoryName: extractionDirectoryName,
                            deleteAfterExtract: true);
                    }
                    return true;
                }

                // The method returns false on a non-success status, and nothing is written to disk
                // in that case.
                return false;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return false;
            }
        }

        public void Dispose()
        {
            // After this call the instance can no longer send requests.
            _httpClient?.Dispose();
        }
    }
}
