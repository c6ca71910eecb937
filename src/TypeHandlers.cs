/*
 * Dapper type handlers for string and Guid columns. Null or DBNull becomes null for strings and
 * Guid.Empty for Guids, and Guids read into strings use their ToString form.
 */
using System;
using RALDAZA;
using Dapper;
using ErrorOr;
using System.Data;

public class StringTypeHandler : SqlMapper.TypeHandler<string>
{
    public override void SetValue(IDbDataParameter parameter, string value)
    {
        parameter.Value = value;
    }

    public override string Parse(object value)
    {
        return value switch
        {
            null or DBNull => null,
            Guid guid => guid.ToString(),
            string s => s,
            _ => value.ToString()
        };
    }
}

public class GuidTypeHandler : SqlMapper.TypeHandler<Guid>
{
    public override void SetValue(IDbDataParameter parameter, Guid value)
    {
        parameter.Value = value;
    }

    public override Guid Parse(object value)
    {
        // A string that Guid.TryParse rejects fails its when clause and falls to the last arm, so
        // it throws DataException like any other unsupported type.
        return value switch
        {
            null or DBNull => Guid.Empty,
            Guid guid => guid,
            string s when Guid.TryParse(s, out var guid) => guid,
            _ => throw new DataException($"Cannot convert {value.GetType()} to Guid")
        };
    }
}
