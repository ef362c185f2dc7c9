/*
 * Defines two enums: compare or write process, and OK or NG result.
 */
using System.Text.Json.Serialization;

namespace IxtaVex.Sdk.Entities;
public enum ActionProcess
{
    Compare = 0,
    Write = 1,
}

public enum ActionResult
{
    OK = 0,
    NG = 1
}
