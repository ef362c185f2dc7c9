/*
 * Wraps a device-management REST API over one shared RestClient whose requests resolve against a
 * configurable base URL plus "/v1" and carry a custom authenticator. SIM and position getters
 * return raw response text, while the history and request-list methods page through results,
 * calling private page fetchers in a loop that follows nextToken until it comes back empty. Those
 * fetchers parse responses with camel-case options and also try to decode each item's JSON Payload
 * into a Message, logging rather than throwing when that fails. Posting methods send an
 * ActionRequest to the device's UDP action endpoint, and every HTTP call logs its verb, path and
 * status, logging and rethrowing any exception.
 */
using IxtaVex.Sdk.Entities;
using NLog;
using RestSharp;
using RestSharp.Authenticators;
using RestSharp.Serializers.Json;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;

namespace IxtaVex.Sdk.Api
{
    /// <summary>
    /// Each instance owns one RestClient for its whole life, and disposing the instance disposes
    /// that client, so no call should be made afterwards.
    /// </summary>
    public class OnceClient : IOnceClient, IDisposable
    {
        private readonly RestClient _client;
        /// <summary>
        /// Static, so every instance writes to the same class logger.
        /// </summary>
        private static Logger _log = LogManager.GetCurrentClassLogger();

        public OnceClient(string apiKey, string apiKeySecret)
        {
            
            // Relative paths in every request are resolved against this base, read from
            // IXTAVEX_API_URL when set. The authenticator is given the base without the version segment.
            var baseUrl = Environment.GetEnvironmentVariable("IXTAVEX_API_URL") is { Length: > 0 } url ? url.TrimEnd('/') : "https://api.1nce.com/management-api";
            var options = new RestClientOptions(baseUrl + "/v1")
            {
                Authenticator = new OnceAuthenticator(
                    baseUrl,
                    apiKey,
                    apiKeySecret
                )
            };

            // The client serializer writes snake_case names and, through an encoder allowing all
            // Unicode ranges, leaves non-ASCII characters unescaped. The response parsers below
            // build their own options instead.
            _client = new RestClient(options, null, serializer =>
                serializer.UseSystemTextJson(new JsonSerializerOptions
                {
                    Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
                    PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
                }));
        }

        public void Dispose()
        {
            // The null-conditional keeps Dispose harmless when the field is unset.
            _client?.Dispose();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Makes two sequential calls, quota then position, and parses both raw strings with
        /// snake_case options that match the client's own naming rather than the camel-case options
        /// used by the history parsers.
        /// </summary>
        public async Task<DeviceInfo> GetDeviceInfoAsync(string deviceId)
        {
            var options = new JsonSerializerOptions
            {
                Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
                PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
            };

            // Awaited one after the other, so the position request starts only after the quota
            // response has arrived.
            var quota = await GetSimDataQuota(deviceId);
            var position = await GetDevicePosition(deviceId);
            return new DeviceInfo
            {
                Quota = JsonSerializer.Deserialize<SimDataQuota>(quota, options),
                Position = JsonSerializer.Deserialize<DevicePosition>(position, options)
            };
        }

        /// <summary>
        /// Returns the raw response text unparsed; callers decode it themselves. Any exception from
        /// the call is logged and rethrown.
        /// </summary>
        public async Task<string> GetSimGeneral(string deviceId)
        {
            var uri = $"sims/{deviceId}";
            _log.Info($"GET {uri}");
            try
            {
                var request = new RestRequest(uri);
                var response = await _client.GetAsync(request);
                _log.Info($"{response.StatusCode} {response.StatusDescription}");
                return response.Content;
            }
            catch (Exception e)
            {
                _log.Error(e);
                throw;
            }
        }

        /// <summary>
        /// Same pattern as GetSimGeneral, against the status sub-path.
        /// </summary>
        public async Task<string> GetSimStatus(string deviceId)
        {
            var uri = $"sims/{deviceId}/status";
            _log.Info($"GET {uri}");
            try
            {
                var request = new RestRequest(uri);
                var response = await _client.GetAsync(request);
                _log.Info($"{response.StatusCode} {response.StatusDescription}");
                return response.Content;
            }
            catch (Exception e)
            {
                _log.Error(e);
                throw;
            }
        }

        /// <summary>
        /// Same pattern, against the data quota sub-path; GetDeviceInfoAsync parses this text into
        /// SimDataQuota.
        /// </summary>
        public async Task<string> GetSimDataQuota(string deviceId)
        {
            var uri = $"sims/{deviceId}/quota/data";
            _log.Info($"GET {uri}");
            try
            {
                var request = new RestRequest(uri);
                var response = await _client.GetAsync(request);
                _log.Info($"{response.StatusCode} {response.StatusDescription}");
                return response.Content;
            }
            catch (Exception e)
            {
                _log.Error(e);
                throw;
            }
        }

        /// <summary>
        /// Unlike the SIM getters, the device id goes as a "deviceId" request parameter on a fixed
        /// path, not as a path segment.
        /// </summary>
        public async Task<string> GetDevicePosition(string deviceId)
        {
            var uri = "locate/positions/latest";
            _log.Info($"GET {uri}");
            try
            {
                var request = new RestRequest(uri);
                request.AddParameter("deviceId", deviceId);
                var response = await _client.GetAsync(request);
                _log.Info($"{response.StatusCode} {response.StatusDescription}");
                return response.Content;
            }
            catch (Exception e)
            {
                _log.Error(e);
                throw;
            }
        }

        /// <summary>
        /// Serializes the message into an ActionRequest and posts it to the device's UDP action
        /// endpoint. The response is logged but not returned, and the token lets the caller cancel
        /// the post.
        /// </summary>
        public async Task ActionRequestAsync(string deviceId, string requestMode, CancellationToken token, ActionMessage msg)
        {
            var uri = $"integrate/devices/{deviceId}/actions/UDP";
            _log.Info($"POST {uri}");
            try
            {
                var request = new RestRequest(uri);
                var actionRequest = new ActionRequest(msg.Serialize(), requestMode, "STRING", 3000);
                var postData = actionRequest.Serialize();
                request.AddBody(postData);
                var response = await _client.PostAsync(request, token);
                _log.Info($"{response.StatusCode} {response.StatusDescription}");
            }
            catch (Exception e)
            {
                _log.Error(e);
                throw;
            }
        }

        /// <summary>
        /// Same endpoint and request shape as ActionRequestAsync, but the payload is taken from
        /// requestData.Payload as given rather than serialized from a message object.
        /// </summary>
        public async Task FreeMessageAsync(string deviceId, string requestMode, CancellationToken token, RequestData requestData)
        {
            var uri = $"integrate/devices/{deviceId}/actions/UDP";
            _log.Info($"POST {uri}");
            try
            {
                var request = new RestRequest(uri);
                var actionRequest = new ActionRequest(requestData.Payload, requestMode, "STRING", 3000);
                var postData = actionRequest.Serialize();
                request.AddBody(postData);
                var response = await _client.PostAsync(request, token);
                _log.Info($"{response.StatusCode} {response.StatusDescription}");
            }
            catch (Exception e)
            {
                _log.Error(e);
                throw;
            }
        }

        /// <summary>
        /// Collects the device's whole UDP history by calling the private page fetcher until it
        /// returns an empty nextToken, appending each page's items in the order received.
        /// </summary>
        public async Task<IEnumerable<DeviceHistoryItem>> GetDeviceHistoryAsync(string deviceId, DateTimeOffset? startDateTime, DateTimeOffset? endDateTime)
        {
            string nextToken = "";
            List<DeviceHistoryItem> historyItems = new List<DeviceHistoryItem>();

            // Lifted comparison on nullables: when either bound is null the result is false, so
            // the exception is thrown only when both are set and start is later than end.
            if(startDateTime > endDateTime) throw new Exception("取得開始日時より取得終了日時が過去になっています。");

            // Captured once, so every page of one run uses the same cap on the end time.
            var nowDataTime = DateTime.Now;
            try
            {
                while (true)
                {
                    _log.Info("GetDeviceHistoryAsync begin");
                    _log.Debug($"deviceId: {deviceId}");
                    _log.Debug($"nextToken: {(string.IsNullOrEmpty(nextToken) ? "Empty" : "Not empty")}");
                    _log.Debug($"startDateTime: {startDateTime}");
                    _log.Debug($"endDateTime: {(!endDateTime.HasValue ? endDateTime : (endDateTime.Value.AddDays(1) > nowDataTime ? nowDataTime : endDateTime.Value.AddDays(1)))}");
                    // The end bound is moved one day forward and capped at the current time. For
                    // example, an end at midnight of some day becomes midnight of the next day,
                    // but if that lies after now, now is sent instead; a null end stays null and
                    // no end parameter is sent.
                    var result = await GetDeviceHistoryAsync(deviceId, nextToken, startDateTime, !endDateTime.HasValue ? endDateTime : (endDateTime.Value.AddDays(1) > nowDataTime ? nowDataTime : endDateTime.Value.AddDays(1)));

                    var items = result.items;
                    nextToken = result.nextToken;

                    // 取得処理
                    if (items.Any())
                    {
                        var lastItems = items;
                        _log.Info($"Items count: {lastItems.Count()}");
                        historyItems.AddRange(lastItems);
                    }

                    // 取得なしの確認は新規取得後に行う
                    if (string.IsNullOrEmpty(nextToken))
                    {
                        _log.Info("GetDeviceHistoryAsync end");
                        break;
                    }

                    // A short pause between page requests.
                    await Task.Delay(10);
                }
                return historyItems;
            }
            catch (Exception ex)
            {
                // Any failure, including one thrown by a page fetch, ends the loop and returns the
                // items gathered so far, so callers get a partial list instead of an exception.
                _log.Error(ex, ex.ToString());
                _log.Error("取得中にエラーが発生しました。");
                return historyItems;
            }
        }

        /// <summary>
        /// Returns the expected number of history items for the same range, using the same one-day
        /// extension and cap on the end bound as the history methods. Any failure is logged and
        /// reported as 0, so 0 can mean either no messages or an error.
        /// </summary>
        public async Task<int> GetDeviceHistoryInsightAsync(string deviceId, DateTimeOffset? startDateTime, DateTimeOffset? endDateTime)
        {
            if (startDateTime > endDateTime) throw new Exception("取得開始日時より取得終了日時が過去になっています。");

            var nowDataTime = DateTime.Now;
            try
            {
                _log.Info("GetDeviceHistoryInsightAsync begin");
                _log.Debug($"deviceId: {deviceId}");
                _log.Debug($"startDateTime: {startDateTime}");
                _log.Debug($"endDateTime: {(!endDateTime.HasValue ? endDateTime : (endDateTime.Value.AddDays(1) > nowDataTime ? nowDataTime : endDateTime.Value.AddDays(1)))}");
                var result = await GetDeviceHistoryInsightsAsync(deviceId, startDateTime, !endDateTime.HasValue ? endDateTime : (endDateTime.Value.AddDays(1) > nowDataTime ? nowDataTime : endDateTime.Value.AddDays(1)));
                _log.Info($"ExpectedItems count: {result}");
                _log.Info("GetDeviceHistoryInsightAsync end");
                return result;
            }
            catch (Exception ex)
            {
                _log.Error(ex, ex.ToString());
                _log.Error("取得中にエラーが発生しました。");
                return 0;
            }
        }

        /// <summary>
        /// Fetches insight buckets for the range and adds up their Amount values. A null response
        /// or body gives 0.
        /// </summary>
        private async Task<int> GetDeviceHistoryInsightsAsync(string deviceId, DateTimeOffset? startDateTime,
            DateTimeOffset? endDateTime)
        {
            var result = 0;

            var uri = $"inspect/devices/{deviceId}/history/insights";
            _log.Info($"GET {uri}");
            var request = new RestRequest(uri);
            request.AddParameter("protocol", "UDP");
            // A fixed "7d" interval is sent; only the sum of all buckets is used, so the bucket
            // size does not change the result.
            request.AddParameter("interval", "7d");
            if (startDateTime.HasValue)
                request.AddParameter("startDateTime", startDateTime.Value.ToString("o"));
            if (endDateTime.HasValue)
                request.AddParameter("endDateTime", endDateTime.Value.ToString("o"));

            RestResponse? response;
            try
            {
                response = await _client.GetAsync(request);
                _log.Info($"{response.StatusCode} {response.StatusDescription}");
            }
            catch (Exception e)
            {
                _log.Error(e);
                throw;
            }

            if (response is null || response.Content is null)
            {
                return result;
            }

            var options = new JsonSerializerOptions
            {
                Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            };
            var info = JsonSerializer.Deserialize<GetDeviceHistoryInsightResponse>(response.Content, options);
            // Buckets with amounts 3, 0 and 5 give a total of 8.
            foreach (var insightItem in info.Items)
            {
                result += insightItem.Amount;
            }
            return result;
        }

        /// <summary>
        /// Same paging and error handling as the overload without progress, and additionally
        /// reports the running total after each non-empty page.
        /// </summary>
        public async Task<IEnumerable<DeviceHistoryItem>> GetDeviceHistoryAsync(string deviceId, DateTimeOffset? startDateTime, DateTimeOffset? endDateTime,
            IProgress<int> progress)
        {
            string nextToken = "";
            List<DeviceHistoryItem> historyItems = new List<DeviceHistoryItem>();

            if (startDateTime > endDateTime) throw new Exception("取得開始日時より取得終了日時が過去になっています。");

            var nowDataTime = DateTime.Now;
            try
            {
                while (true)
                {
                    _log.Info("GetDeviceHistoryAsync begin");
                    _log.Debug($"deviceId: {deviceId}");
                    _log.Debug($"nextToken: {(string.IsNullOrEmpty(nextToken) ? "Empty" : "Not empty")}");
                    _log.Debug($"startDateTime: {startDateTime}");
                    _log.Debug($"endDateTime: {(!endDateTime.HasValue ? endDateTime : (endDateTime.Value.AddDays(1) > nowDataTime ? nowDataTime : endDateTime.Value.AddDays(1)))}");
                    var result = await GetDeviceHistoryAsync(deviceId, nextToken, startDateTime, !endDateTime.HasValue ? endDateTime : (endDateTime.Value.AddDays(1) > nowDataTime ? nowDataTime : endDateTime.Value.AddDays(1)));

                    var items = result.items;
                    nextToken = result.nextToken;

                    // 取得処理
                    if (items.Any())
                    {
                        var lastItems = items;
                        _log.Info($"Items count: {lastItems.Count()}");
                        historyItems.AddRange(lastItems);
                        // The value reported is cumulative, not the page size: two full pages of
                        // 20 report 20 and then 40. Nothing is reported for an empty page.
                        progress.Report(historyItems.Count());
                    }

                    // 取得なしの確認は新規取得後に行う
                    if (string.IsNullOrEmpty(nextToken))
                    {
                        _log.Info("GetDeviceHistoryAsync end");
                        break;
                    }

                    await Task.Delay(10);
                }
                return historyItems;
            }
            catch (Exception ex)
            {
                _log.Error(ex, ex.ToString());
                _log.Error("取得中にエラーが発生しました。");
                return historyItems;
            }
        }

        /// <summary>
        /// Fetches one page of UDP history, 20 items by default, and returns its items together
        /// with the token for the next page.
        /// </summary>
        private async Task<(IEnumerable<DeviceHistoryItem> items, string nextToken)> GetDeviceHistoryAsync(string deviceId,
            string nextToken,
            DateTimeOffset? startDateTime,
            DateTimeOffset? endDateTime,
            int pageSize = 20)
        {
            var uri = $"inspect/devices/{deviceId}/history";
            _log.Info($"GET {uri}");
            var request = new RestRequest(uri);
            request.AddParameter("pageSize", pageSize);
            request.AddParameter("protocol", "UDP");
            if (startDateTime.HasValue)
                request.AddParameter("startDateTime", startDateTime.Value.ToString("o"));
            if (endDateTime.HasValue)
                request.AddParameter("endDateTime", endDateTime.Value.ToString("o"));
            // The first page is requested without a token; later pages pass back the token the
            // previous page returned.
            if (!string.IsNullOrEmpty(nextToken))
                request.AddParameter("nextToken", nextToken);

            RestResponse? response;
            try
            {
                response = await _client.GetAsync(request);
                _log.Info($"{response.StatusCode} {response.StatusDescription}");
            }
            catch (Exception e)
            {
                _log.Error(e);
                throw;
            }

            if (response is null || response.Content is null)
            {
                // An empty token here makes the calling loop stop, so a missing body ends paging
                // instead of repeating the request.
                return (Enumerable.Empty<DeviceHistoryItem>(), "");
            }

            var options = new JsonSerializerOptions
            {
                Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            };
            // Camel-case naming here, unlike the snake_case used by GetDeviceInfoAsync, so field
            // names are matched differently for these responses.
            var info = JsonSerializer.Deserialize<GetDeviceHistoryResponse>(response.Content, options);
            foreach (var item in info.Items)
            {
                // Each item's Payload string is itself parsed as JSON into a DeviceMessage. A
                // payload that fails to parse is logged and its Message left unset, without
                // dropping the item or failing the page.
                if (!string.IsNullOrEmpty(item.Payload))
                {
                    try
                    {
                        item.Message = JsonSerializer.Deserialize<DeviceMessage>(item.Payload, options);
                    }
                    catch (Exception e)
                    {
                        _log.Error(e);
                    }
                }
            }
            return (info.Items, info.NextToken);
        }

        /// <summary>
        /// Looks up a request again by the RequestId of the item passed in and returns a new item
        /// built from the response; the passed item is not changed.
        /// </summary>
        public async Task<RequestHistoryItem> GetSingleRequestAsync(RequestHistoryItem request, CancellationToken token)
        {
            _log.Info("GetSingleRequestAsync begin");
            var result = await GetSingleRequestAsync(request.RequestId, token);
            _log.Info("GetSingleRequestAsync end");
            return result;
        }

        /// <summary>
        /// Fetches one action request by id, honoring the token. A null response or body gives an
        /// empty RequestHistoryItem, not null.
        /// </summary>
        private async Task<RequestHistoryItem> GetSingleRequestAsync(string requestId, CancellationToken token)
        {
            var uri = $"integrate/devices/actions/requests/{requestId}";
            _log.Info($"GET {uri}");
            var request = new RestRequest(uri);

            RestResponse? response;
            try
            {
                response = await _client.GetAsync(request, token);
                _log.Info($"{response.StatusCode} {response.StatusDescription}");
            }
            catch (Exception e)
            {
                _log.Error(e);
                throw;
            }

            if (response is null || response.Content is null)
            {
                return new RequestHistoryItem();
            }
            var options = new JsonSerializerOptions
            {
                Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            };
            var item = JsonSerializer.Deserialize<RequestHistoryItem>(response.Content, options);
            // As in the history pages, a payload that fails to parse into a RequestMessage is only
            // logged.
            if (!string.IsNullOrEmpty(item.Payload))
            {
                try
                {
                    item.Message = JsonSerializer.Deserialize<RequestMessage>(item.Payload, options);
                }
                catch (Exception e)
                {
                    _log.Error(e);
                }
            }
            return item;
        }

        /// <summary>
        /// Pages through action requests with the given status for one device until the token comes
        /// back empty. Unlike the history methods this has no catch, so a failed or cancelled page
        /// throws and the items already gathered are discarded.
        /// </summary>
        public async Task<IEnumerable<RequestHistoryItem>> GetRequestAsync(string requestStatus, string iccid, CancellationToken token)
        {
            string nextToken = "";
            List<RequestHistoryItem> historyItems = new List<RequestHistoryItem>();
            while (true)
            {
                _log.Info("GetRequestAsync begin");
                _log.Debug($"nextToken: {(string.IsNullOrEmpty(nextToken) ? "Empty" : "Not empty")}");
                var result = await GetRequestAsync(nextToken, requestStatus, iccid, token);

                var items = result.items;
                nextToken = result.nextToken;

                // 取得処理
                if (items.Any())
                {
                    var lastItems = items;
                    _log.Info($"Items count: {lastItems.Count()}");
                    historyItems.AddRange(lastItems);
                }

                // 取得なしの確認は新規取得後に行う
                if (string.IsNullOrEmpty(nextToken))
                {
                    _log.Info("GetRequestAsync end");
                    break;
                }

                await Task.Delay(10);
            }
            return historyItems;
        }

        /// <summary>
        /// Fetches one page of UDP action requests for the device, 20 per page by default. The
        /// status chooses the path segment and iccid is sent as the deviceId parameter.
        /// </summary>
        private async Task<(IEnumerable<RequestHistoryItem> items, string nextToken)> GetRequestAsync(string nextToken, string requestStatus, string iccid, CancellationToken token,
            int pageSize = 20)
        {
            var uri = $"integrate/devices/actions/requests/{requestStatus}";
            _log.Info($"GET {uri}");
            var request = new RestRequest(uri);
            request.AddParameter("sort", "-created");
            request.AddParameter("pageSize", pageSize);
            request.AddParameter("deviceId", iccid);
            request.AddParameter("protocol", "UDP");
            // Omitted on the first page, passed on later pages, as in the history fetcher.
            if (!string.IsNullOrEmpty(nextToken))
                request.AddParameter("nextToken", nextToken);

            RestResponse? response;
            try
            {
                response = await _client.GetAsync(request, token);
                _log.Info($"{response.StatusCode} {response.StatusDescription}");
            }
            catch (Exception e)
            {
                _log.Error(e);
                throw;
            }

            if (response is null || response.Content is null)
            {
                // The empty token returned here ends the caller's paging loop.
                return (Enumerable.Empty<RequestHistoryItem>(), "");
            }
            var options = new JsonSerializerOptions
            {
                Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            };
            var info = JsonSerializer.Deserialize<GetRequestHistoryResponse>(response.Content, options);
            foreach (var item in info.Items)
            {
                if (!string.IsNullOrEmpty(item.Payload))
                {
                    try
                    {
                        // Payload parse failures are logged and leave Message unset, without
                        // failing the page.
                        item.Message = JsonSerializer.Deserialize<RequestMessage>(item.Payload, options);
                    }
                    catch (Exception e)
                    {
                        _log.Error(e);
                    }
                }
            }
            return (info.Items, info.NextToken);
        }

        /// <summary>
        /// Deletes the action request identified by the item's RequestId.
        /// </summary>
        public async Task CancelRequestAsync(RequestHistoryItem request)
        {
            _log.Info("CancelRequestAsync begin");
            await CancelRequestAsync(request.RequestId);
            _log.Info("CancelRequestAsync end");
        }

        /// <summary>
        /// Sends a DELETE for the request id. Call exceptions are logged and rethrown; a body, if
        /// present, is read as a request record whose payload parse errors are only logged.
        /// </summary>
        private async Task CancelRequestAsync(string requestId)
        {
            var uri = $"integrate/devices/actions/requests/{requestId}";
            _log.Info($"DELETE {uri}");
            var request = new RestRequest(uri);

            RestResponse? response;
            try
            {
                response = await _client.DeleteAsync(request);
                _log.Info($"{response.StatusCode} {response.StatusDescription}");
            }
            catch (Exception e)
            {
                _log.Error(e);
                throw;
            }

            // An empty body after the delete leaves nothing to read.
            if (string.IsNullOrEmpty(response.Content))
            {
                return;
            }
            var options = new JsonSerializerOptions
            {
                Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            };
            var item = JsonSerializer.Deserialize<RequestHistoryItem>(response.Content, options);
            if (!string.IsNullOrEmpty(item.Payload))
            {
                try
                {
                    item.Message = JsonSerializer.Deserialize<RequestMessage>(item.Payload, options);
                }
                catch (Exception e)
                {
                    _log.Error(e);
                }
            }
        }

        /// <summary>
        /// Posts an ActionRequest built from the serialized read action to the same UDP action
        /// endpoint as ActionRequestAsync. The request is built before the try, so a failure while
        /// serializing propagates without being logged here.
        /// </summary>
        public async Task GetSettingAsync(string deviceId, string requestMode, CancellationToken token, ActionRead read)
        {
            var uri = $"integrate/devices/{deviceId}/actions/UDP";
            _log.Info($"POST {uri}");
            var request = new RestRequest(uri);
            var actionRequest = new ActionRequest(read.Serialize(), requestMode, "STRING", 3000);
            var postData = actionRequest.Serialize();
            request.AddBody(postData);
            try
            {
                var response = await _client.PostAsync(request, token);
                _log.Info($"{response.StatusCode} {response.StatusDescription}");
            }
            catch (Exception e)
            {
                _log.Error(e);
                throw;
            }
        }
    }
}
