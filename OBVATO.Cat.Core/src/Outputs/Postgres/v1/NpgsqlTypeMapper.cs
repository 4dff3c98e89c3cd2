/*
 * Maps a PostgreSQL type name to the NpgsqlDbType that PostgresOutput uses to type each command
 * parameter. The names are the long spellings that information_schema.columns and oidvectortypes
 * report, such as "character varying" or "timestamp with time zone".
 */
using System;
using Npgsql;
using NpgsqlTypes;

namespace OBVATO.Cat.Core.Outputs.Postgres.v1;

public static class NpgsqlTypeMapper
{
    public static NpgsqlDbType GetNpgsqlTypeFromPostgresType(string postgresType)
    {
        // The input is lowercased and trimmed first, so " Integer " matches "integer". Other text
        // falls through to Unknown: short aliases like "int4" or "timestamptz", names with
        // modifiers like "numeric(10,2)", and the "ARRAY" or "USER-DEFINED" that
        // information_schema reports. A null argument throws NullReferenceException from ToLower.
        return postgresType.ToLower().Trim() switch
        {
            "boolean" => NpgsqlDbType.Boolean,
            "smallint" => NpgsqlDbType.Smallint,
            "integer" => NpgsqlDbType.Integer,
            "bigint" => NpgsqlDbType.Bigint,
            "real" => NpgsqlDbType.Real,
            "double precision" => NpgsqlDbType.Double,
            "numeric" => NpgsqlDbType.Numeric,
            "money" => NpgsqlDbType.Money,
            "text" => NpgsqlDbType.Text,
            "character varying" => NpgsqlDbType.Varchar,
            "character" => NpgsqlDbType.Char,
            "citext" => NpgsqlDbType.Citext,
            "json" => NpgsqlDbType.Json,
            "jsonb" => NpgsqlDbType.Jsonb,
            "xml" => NpgsqlDbType.Xml,
            "uuid" => NpgsqlDbType.Uuid,
            "bytea" => NpgsqlDbType.Bytea,
            "timestamp with time zone" => NpgsqlDbType.TimestampTz,
            "timestamp without time zone" => NpgsqlDbType.Timestamp,
            "date" => NpgsqlDbType.Date,
            "time without time zone" => NpgsqlDbType.Time,
            "time with time zone" => NpgsqlDbType.TimeTz,
            "interval" => NpgsqlDbType.Interval,
            "cidr" => NpgsqlDbType.Cidr,
            "inet" => NpgsqlDbType.Inet,
            "macaddr" => NpgsqlDbType.MacAddr,
            "tsquery" => NpgsqlDbType.TsQuery,
            "tsvector" => NpgsqlDbType.TsVector,
            "bit" => NpgsqlDbType.Bit,
            "bit varying" => NpgsqlDbType.Varbit,
            "point" => NpgsqlDbType.Point,
            "lseg" => NpgsqlDbType.LSeg,
            "path" => NpgsqlDbType.Path,
            "polygon" => NpgsqlDbType.Polygon,
            "line" => NpgsqlDbType.Line,
            "circle" => NpgsqlDbType.Circle,
            "box" => NpgsqlDbType.Box,
            "hstore" => NpgsqlDbType.Hstore,
            "oid" => NpgsqlDbType.Oid,
            "xid" => NpgsqlDbType.Xid,
            "cid" => NpgsqlDbType.Cid,
            "oidvector" => NpgsqlDbType.Oidvector,
            "name" => NpgsqlDbType.Name,
            "(internal) char" => NpgsqlDbType.InternalChar,
            _ => NpgsqlDbType.Unknown
        };
    }
}
