/*
 * Dapper type handlers that let DateTimeOffset, Guid and TimeSpan values round-trip through SQLite
 * as text: writes pass the value through unchanged, reads cast the column to string and parse it.
 */
using Dapper;

using System.Data;
using System.Globalization;

namespace IxtaVex.Sdk.Storage;

internal abstract class SqliteTypeHandler<T> : SqlMapper.TypeHandler<T>
{
    public override void SetValue(IDbDataParameter parameter, T? value)
    {
        parameter.Value = value;
    }
}

internal class DateTimeOffsetHandler : SqliteTypeHandler<DateTimeOffset>
{
    /// <summary>
    /// Invariant culture keeps parsing independent of the machine's locale.
    /// </summary>
    public override DateTimeOffset Parse(object value)
        => DateTimeOffset.Parse((string) value, CultureInfo.InvariantCulture);
}

internal class GuidHandler : SqliteTypeHandler<Guid>
{
    public override Guid Parse(object value)
        => Guid.Parse((string) value);
}

internal class TimeSpanHandler : SqliteTypeHandler<TimeSpan>
{
    public override TimeSpan Parse(object value)
        => TimeSpan.Parse((string) value);
}
