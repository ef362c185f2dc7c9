/*
 * Holds one named string setting with a numeric id and optional creation and update times.
 */
using System;

namespace IxtaVex.Sdk.Entities
{
    /// <summary>
    /// As a record, two items are equal only when all five properties match, timestamps included.
    /// </summary>
    public record ConfigItem
    {
        public long Id { get; set; }

        public string? Name { get; set; }
        public string? Value { get; set; }

        public DateTimeOffset? CreatedAt { get; set; }
        public DateTimeOffset? UpdatedAt { get; set; }
    }
}
