/*
 * Request record with a single init-only string Payload property.
 */
using System.Text.Json.Serialization;

namespace IxtaVex.Sdk.Entities
{
    public record RequestData
    {
        /// <summary>
        /// JSON payload
        /// </summary>
        public string Payload { get; init; }
    }
}
