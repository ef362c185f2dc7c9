/*
 * Device history entry whose Device property uses the JSON key deviceId; assigning Message also
 * overwrites MessageCode and Msgid from the assigned message.
 */
using System;
using System.Text.Json.Serialization;

namespace IxtaVex.Sdk.Entities
{
    public record DeviceHistoryItem
    {
        /// <summary>
        /// JSON payload
        /// </summary>
        public string Payload { get; init; }

        [JsonPropertyName("deviceId")]
        public string Device { get; init; }

        public int MessageCode { get; set; }

        public long Msgid { get; set; }

        private DeviceMessage _message;

        public DeviceMessage Message
        {
            get => _message;
            set
            {
                _message = value;
                // A null message sets both copied fields to zero; setting MessageCode or Msgid
                // directly afterwards can make them disagree with Message.
                MessageCode = value?.MessageCode ?? 0;
                Msgid = value?.Msgid ?? 0;
            }
        }

        /// <summary>
        /// (nullable) date with time
        /// </summary>
        public DateTimeOffset? Time { get; init; }
    }
}
