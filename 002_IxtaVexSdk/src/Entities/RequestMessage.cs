/*
 * Request record pairing an ActionMaint value with an ActionDesired value, both init-only.
 */
using System.Text.Json.Serialization;

namespace IxtaVex.Sdk.Entities
{
    public record RequestMessage
    {
        public ActionMaint Maint { get; init; }

        public ActionDesired Desired { get; init; }
    }
}
