using System;
using System.Text.Json.Serialization;

namespace IxtaVex.Sdk.Entities
{
    /// <summary>
    /// An action request, as the API lists it and as the request table stores it. The API fields
    /// carry their own camelCase names, since deviceId differs from the property's name.
    /// </summary>
    public record RequestHistoryItem
    {
        [JsonPropertyName("deviceId")]
        public string Device { get; set; }

        [JsonPropertyName("requestId")]
        public string? RequestId { get; set; }

        [JsonPropertyName("requestMode")]
        public string? RequestMode { get; set; }

        [JsonPropertyName("status")]
        public string? Status { get; set; }

        [JsonPropertyName("payload")]
        public string? Payload { get; set; }

        [JsonPropertyName("createdTime")]
        public DateTimeOffset? CreatedTime { get; set; }

        [JsonPropertyName("updatedTime")]
        public DateTimeOffset? UpdatedTime { get; set; }

        public long MsgId { get; set; }

        /// <summary>
        /// "active", "archive" or empty, derived from Status when stored.
        /// </summary>
        public string? RequestStatus { get; set; }

        public string? Title { get; set; }

        public string? DeviceName { get; set; }

        private RequestMessage? _message;

        /// <summary>
        /// Setting Message also sets MsgId from its desired or maint message id, 0 when neither.
        /// </summary>
        [JsonIgnore]
        public RequestMessage? Message
        {
            get => _message;
            set
            {
                _message = value;
                MsgId = value?.Desired?.Msgid ?? value?.Maint?.Msgid ?? 0;
            }
        }
    }
}
