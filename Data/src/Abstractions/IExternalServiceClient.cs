/*
 * Defines the contract for calls to a remote service: posting a license check and getting back the
 * status code with the parsed reply, fetching and parsing JSON, and downloading a zip archive that
 * can optionally be extracted.
 */
using System;
using System.Threading.Tasks;
using Data.DTOs;
using System.Net;

namespace Data.Abstractions
{
    public interface IExternalServiceClient : IDisposable
    {
        Task<(HttpStatusCode, LicenseResponse)> TryCheckLicense(string requestUrl, LicenseRequest licenseRequest);
        Task<T> GetJson<T>(string requestUrl, string saveDumpPath = "");
        Task<bool> TryGetZipFile(string requestUrl, string zipFileName, string destinationDirectoryName, 
            string extractionDirectoryName = "");
    }
}
