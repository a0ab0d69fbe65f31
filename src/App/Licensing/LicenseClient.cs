/*
 * Talks to a licensing HTTP service rooted at AppConfig2.BaseUrl to activate, validate and
 * deactivate paid codes and machine-bound trials, and to list the machines activated under a code.
 * Each public method builds a fresh HttpClient with its own timeout, posts a small JSON body, and
 * turns the HTTP status, a 403 reason string and the JSON reply into a status tuple rather than
 * letting exceptions escape from the request. The activate and validate paths send the id from
 * MachineIdProvider and pass that same id to LicenseVerifier.A with the returned license. A
 * license is accepted only when that result reports Ok; the two activate methods then hand it to
 * LicenseStore.A, while the validate methods return it to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using PhotoshopSlider;

namespace App.Licensing
{
    public static class LicenseClient
    {
        /// <summary>
        /// Read once at type initialization, so every endpoint URL is this value plus a path such
        /// as "/activate".
        /// </summary>
        public static readonly string BaseUrl = AppConfig2.BaseUrl;
        public static readonly string TrialCode = AppConfig2.TrialCode;

        /// <summary>
        /// Body for /activate; the JsonPropertyName attributes fix the wire names to these
        /// camelCase keys whatever serializer options are in force.
        /// </summary>
        private sealed class ActivateRequest
        {
            [JsonPropertyName("code")]
            public string Code { get; set; }

            [JsonPropertyName("machineId")]
            public string MachineId { get; set; }

            [JsonPropertyName("machineName")]
            public string MachineName { get; set; }

            [JsonPropertyName("appVersion")]
            public string AppVersion { get; set; }
        }

        private sealed class TrialActivateRequest
        {
            [JsonPropertyName("machineId")]
            public string MachineId { get; set; }

            [JsonPropertyName("machineName")]
            public string MachineName { get; set; }

            [JsonPropertyName("appVersion")]
            public string AppVersion { get; set; }
        }

        /// <summary>
        /// Trial validation sends only the machine id; no code is involved.
        /// </summary>
        private sealed class TrialValidateRequest
        {
            [JsonPropertyName("machineId")]
            public string MachineId { get; set; }
        }

        /// <summary>
        /// Also reused as the /deactivate body, which takes the same code and machine id pair.
        /// </summary>
        private sealed class ValidateRequest
        {
            [JsonPropertyName("code")]
            public string Code { get; set; }

            [JsonPropertyName("machineId")]
            public string MachineId { get; set; }
        }

        private sealed class ActivationsRequest
        {
            [JsonPropertyName("code")]
            public string Code { get; set; }
        }

        /// <summary>
        /// Shared reply shape for activate, trial activate and both validate calls; it needs no
        /// attributes because ReadFromJsonAsync uses web defaults, which match property names
        /// case-insensitively.
        /// </summary>
        private class ActivateResponse
        {
            public bool Ok { get; set; }
            public string License { get; set; }
        }

        /// <summary>
        /// Body of a failed reply; only the reason string is read, and it decides which status a
        /// 403 maps to.
        /// </summary>
        private class ErrorResponse
        {
            public string Reason { get; set; }
        }

        /// <summary>
        /// Reply from /activations; Status, Max and Used pass straight into LicenseInfo.
        /// </summary>
        private class MachinesResponse
        {
            public bool Ok { get; set; }
            public string Status { get; set; }
            public int Max { get; set; }
            public int Used { get; set; }
            public List<MachineDto> Machines { get; set; }
        }

        private class MachineDto
        {
            public string MachineId { get; set; }
            public string MachineName { get; set; }
            public DateTimeOffset ActivatedAt { get; set; }
            public DateTimeOffset LastSeenAt { get; set; }
        }

        /// <summary>
        /// A new client per call, disposed at the end of its using block; the timeout is 15 seconds
        /// for activate, deactivate and listing, and 6 seconds for the validate calls.
        /// </summary>
        private static HttpClient CreateClient(TimeSpan timeout)
        {
            return new HttpClient { Timeout = timeout };
        }

        /// <summary>
        /// Returns a result code plus a message for the user; the message is null only on Success.
        /// </summary>
        public static async Task<(ActivationResult, string)> ActivateAsync(string code)
        {
            // Trim runs outside the try, so a null code throws rather than returning a status; a
            // code of only whitespace trims to empty and is rejected before any request.
            code = code.Trim();
            if (string.IsNullOrEmpty(code))
                return (ActivationResult.InvalidCode, "Empty activation code.");

            // The same id is sent in the request and passed to LicenseVerifier.A below, so both
            // steps use one machine id.
            string machineId = MachineIdProvider.GetMachineId();
            HttpResponseMessage response;
            try
            {
                // Only the send is inside the try; transport failures and the client timeout,
                // which surfaces as an exception, become NetworkError carrying the exception
                // message.
                using (HttpClient client = LicenseClient.CreateClient(TimeSpan.FromSeconds(15.0)))
                    response = await client.PostAsJsonAsync(LicenseClient.BaseUrl + "/activate", new ActivateRequest
                    {
                        Code = code,
                        MachineId = machineId,
                        MachineName = Environment.MachineName,
                        AppVersion = AppInfo.Version
                    }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return (ActivationResult.NetworkError, ex.Message);
            }

            // 403 is checked before the general success test because its body carries a reason;
            // any reason other than the two known ones, including a missing or unreadable body, is
            // reported as an invalid code.
            if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                string reason = await LicenseClient.ReadErrorReasonAsync(response).ConfigureAwait(false);
                if (reason == "seat_limit")
                    return (ActivationResult.SeatLimit, "All seats for this license are already in use.");
                if (reason == "disabled")
                    return (ActivationResult.Disabled, "This license has been disabled.");
                return (ActivationResult.InvalidCode, "Invalid activation code.");
            }

            // Any other non-2xx status, for example 500, gives the message "Server returned 500.".
            if (!response.IsSuccessStatusCode)
                return (ActivationResult.ServerError, "Server returned " + (int)response.StatusCode + ".");

            ActivateResponse result = await LicenseClient.ReadActivateResponseAsync(response).ConfigureAwait(false);
            // A 2xx reply still fails if the body can't be parsed, Ok is false, or License is
            // blank.
            if (result == null || !result.Ok || string.IsNullOrWhiteSpace(result.License))
                return (ActivationResult.BadResponse, "Server did not return a license.");

            // When this result is not Ok, its Status appears in the message and the license is not
            // stored.
            LicenseVerification verification = LicenseVerifier.A(result.License, machineId);
            if (!verification.Ok)
                return (ActivationResult.BadResponse, "License failed verification (" + verification.Status + ").");

            // Storing is the last step, so no earlier failure reaches LicenseStore.A.
            LicenseStore.A(result.License);
            return (ActivationResult.Success, null);
        }

        /// <summary>
        /// Same flow as ActivateAsync but with no code: the request names only this machine.
        /// </summary>
        public static async Task<(ActivationResult, string)> TrialActivateAsync()
        {
            string machineId = MachineIdProvider.GetMachineId();
            HttpResponseMessage response;
            try
            {
                using (HttpClient client = LicenseClient.CreateClient(TimeSpan.FromSeconds(15.0)))
                    response = await client.PostAsJsonAsync(LicenseClient.BaseUrl + "/trial/activate", new TrialActivateRequest
                    {
                        MachineId = machineId,
                        MachineName = Environment.MachineName,
                        AppVersion = AppInfo.Version
                    }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return (ActivationResult.NetworkError, ex.Message);
            }

            if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                string reason = await LicenseClient.ReadErrorReasonAsync(response).ConfigureAwait(false);
                // Only trial_expired is recognized here; any other 403 reason counts as an
                // unexpected reply, not an invalid code.
                if (reason == "trial_expired")
                    return (ActivationResult.TrialExpired, "The trial on this computer has already been used up.");
                return (ActivationResult.BadResponse, "Unexpected server response.");
            }

            if (!response.IsSuccessStatusCode)
                return (ActivationResult.ServerError, "Server returned " + (int)response.StatusCode + ".");

            ActivateResponse result = await LicenseClient.ReadActivateResponseAsync(response).ConfigureAwait(false);
            if (result == null || !result.Ok || string.IsNullOrWhiteSpace(result.License))
                return (ActivationResult.BadResponse, "Server did not return a license.");

            LicenseVerification verification = LicenseVerifier.A(result.License, machineId);
            if (!verification.Ok)
                return (ActivationResult.BadResponse, "License failed verification (" + verification.Status + ").");

            LicenseStore.A(result.License);
            return (ActivationResult.Success, null);
        }

        /// <summary>
        /// Checks an existing trial without storing anything; a license string comes back only
        /// alongside Valid, leaving the caller to decide what to keep.
        /// </summary>
        public static async Task<(LicenseStatus, string)> TrialValidateAsync()
        {
            string machineId = MachineIdProvider.GetMachineId();
            HttpResponseMessage response;
            try
            {
                // The bare catch maps every send failure, including the 6 second timeout, to
                // NetworkError with no message.
                using (HttpClient client = LicenseClient.CreateClient(TimeSpan.FromSeconds(6.0)))
                    response = await client.PostAsJsonAsync(LicenseClient.BaseUrl + "/trial/validate", new TrialValidateRequest
                    {
                        MachineId = machineId
                    }).ConfigureAwait(false);
            }
            catch
            {
                return (LicenseStatus.NetworkError, null);
            }

            if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                // trial_expired and not_activated get their own statuses; any other reason, or
                // none, becomes Invalid.
                string reason = await LicenseClient.ReadErrorReasonAsync(response).ConfigureAwait(false);
                if (reason == "trial_expired")
                    return (LicenseStatus.TrialExpired, null);
                if (reason == "not_activated")
                    return (LicenseStatus.NotActivated, null);
                return (LicenseStatus.Invalid, null);
            }

            if (!response.IsSuccessStatusCode)
                return (LicenseStatus.ServerError, null);

            ActivateResponse result = await LicenseClient.ReadActivateResponseAsync(response).ConfigureAwait(false);
            if (result == null || !result.Ok || string.IsNullOrWhiteSpace(result.License))
                return (LicenseStatus.BadResponse, null);

            if (!LicenseVerifier.A(result.License, machineId).Ok)
                return (LicenseStatus.BadResponse, null);

            // This is the only path where the second item is non-null.
            return (LicenseStatus.Valid, result.License);
        }

        /// <summary>
        /// Paid-code counterpart of TrialValidateAsync; every result other than Valid carries a
        /// null license.
        /// </summary>
        public static async Task<(LicenseStatus, string)> ValidateAsync(string code)
        {
            // As in ActivateAsync, a null code throws here and a blank one returns Invalid without
            // a request.
            code = code.Trim();
            if (string.IsNullOrEmpty(code))
                return (LicenseStatus.Invalid, null);

            string machineId = MachineIdProvider.GetMachineId();
            HttpResponseMessage response;
            try
            {
                using (HttpClient client = LicenseClient.CreateClient(TimeSpan.FromSeconds(6.0)))
                    response = await client.PostAsJsonAsync(LicenseClient.BaseUrl + "/validate", new ValidateRequest
                    {
                        Code = code,
                        MachineId = machineId
                    }).ConfigureAwait(false);
            }
            catch
            {
                return (LicenseStatus.NetworkError, null);
            }

            if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                string reason = await LicenseClient.ReadErrorReasonAsync(response).ConfigureAwait(false);
                if (reason == "disabled")
                    return (LicenseStatus.Disabled, null);
                if (reason == "not_activated")
                    return (LicenseStatus.NotActivated, null);
                return (LicenseStatus.Invalid, null);
            }

            if (!response.IsSuccessStatusCode)
                return (LicenseStatus.ServerError, null);

            ActivateResponse result = await LicenseClient.ReadActivateResponseAsync(response).ConfigureAwait(false);
            if (result == null || !result.Ok || string.IsNullOrWhiteSpace(result.License))
                return (LicenseStatus.BadResponse, null);

            if (!LicenseVerifier.A(result.License, machineId).Ok)
                return (LicenseStatus.BadResponse, null);

            return (LicenseStatus.Valid, result.License);
        }

        /// <summary>
        /// Takes the machine id from the caller instead of MachineIdProvider, so any activated
        /// machine id can be sent; the code is sent as given, without trimming.
        /// </summary>
        public static async Task<(bool, string)> DeactivateAsync(string code, string machineId)
        {
            try
            {
                using (HttpClient client = LicenseClient.CreateClient(TimeSpan.FromSeconds(15.0)))
                {
                    HttpResponseMessage response = await client.PostAsJsonAsync(LicenseClient.BaseUrl + "/deactivate", new ValidateRequest
                    {
                        Code = code,
                        MachineId = machineId
                    }).ConfigureAwait(false);
                    // Any 2xx counts as success; the reply body isn't read.
                    if (response.IsSuccessStatusCode)
                        return (true, null);
                    string reason = await LicenseClient.ReadErrorReasonAsync(response).ConfigureAwait(false);
                    // The server's reason string is passed on as is when present, otherwise the
                    // numeric status, for example "Server returned 404.".
                    return (false, reason ?? ("Server returned " + (int)response.StatusCode + "."));
                }
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Returns a success flag, the license details and an error message; on success the message
        /// is null, and on failure the details are null.
        /// </summary>
        public static async Task<(bool, LicenseInfo, string)> GetActivationsAsync(string code)
        {
            try
            {
                using (HttpClient client = LicenseClient.CreateClient(TimeSpan.FromSeconds(15.0)))
                {
                    HttpResponseMessage response = await client.PostAsJsonAsync(LicenseClient.BaseUrl + "/activations", new ActivationsRequest
                    {
                        Code = code
                    }).ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                        return (false, null, "Server returned " + (int)response.StatusCode + ".");

                    // Unlike the other reads, a malformed body throws here and lands in the outer
                    // catch, which returns the parser's message.
                    MachinesResponse result = await response.Content.ReadFromJsonAsync<MachinesResponse>().ConfigureAwait(false);
                    if (result == null || !result.Ok)
                        return (false, null, "Unexpected server response.");

                    // A missing machines list becomes an empty one, so LicenseInfo always receives
                    // a list.
                    List<ActivatedMachine> machines = (result.Machines ?? new List<MachineDto>())
                        .Select(delegate(MachineDto e)
                        {
                            // Null machine ids become empty strings, names may stay null, and
                            // absent dates deserialize to the default DateTimeOffset.
                            return new ActivatedMachine(e.MachineId ?? "", e.MachineName, e.ActivatedAt, e.LastSeenAt);
                        })
                        .ToList();

                    // A missing status defaults to "active"; Max and Used are 0 when absent from
                    // the reply.
                    return (true, new LicenseInfo(result.Status ?? "active", result.Max, result.Used, machines), null);
                }
            }
            catch (Exception ex)
            {
                return (false, null, ex.Message);
            }
        }

        /// <summary>
        /// Parsing errors become null, so callers treat a malformed 2xx body the same as a reply
        /// without a license.
        /// </summary>
        private static async Task<ActivateResponse> ReadActivateResponseAsync(HttpResponseMessage response)
        {
            try
            {
                return await response.Content.ReadFromJsonAsync<ActivateResponse>().ConfigureAwait(false);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The null-conditional and the catch together make a missing, empty or non-JSON body yield
        /// null, which each caller treats as an unknown reason.
        /// </summary>
        private static async Task<string> ReadErrorReasonAsync(HttpResponseMessage response)
        {
            try
            {
                return (await response.Content.ReadFromJsonAsync<ErrorResponse>().ConfigureAwait(false))?.Reason;
            }
            catch
            {
                return null;
            }
        }
    }
}
