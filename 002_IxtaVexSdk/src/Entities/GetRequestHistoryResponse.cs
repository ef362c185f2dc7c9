/*
 * One page of request history, with the token for the next page.
 */
using System.Collections.Generic;

namespace IxtaVex.Sdk.Entities
{
    public record GetRequestHistoryResponse(
        IEnumerable<RequestHistoryItem> Items,
        string NextToken);
}
