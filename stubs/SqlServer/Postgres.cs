// Stands in for SQL Server: runs the stored procedure calls and batches of this service's tests and local runs on
// PostgreSQL (one function per procedure, see DESIGN.md) and maps the results back to TDS.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Npgsql;
using NpgsqlTypes;

namespace SqlServerStandIn
{
    partial class Session
    {
        const string ParamsQuery = @"select p.oid, t.n, coalesce(t.m, 'i'), format_type(t.ty, null)
from pg_proc p join pg_namespace s on s.oid = p.pronamespace
left join lateral unnest(coalesce(p.proallargtypes, p.proargtypes::oid[]), p.proargmodes::text[], p.proargnames)
    with ordinality t(ty, m, n, o) on true
where p.proname = lower($1) and case when $2::text is null then pg_function_is_visible(p.oid) else s.nspname = lower($2) end
order by p.oid, t.o";

        static readonly Column[] ParamsColumns =
        {
            new Column("PARAMETER_NAME", TdsType.NVarCharMax), new Column("PARAMETER_TYPE", TdsType.SmallInt),
            new Column("MANAGED_DATA_TYPE", TdsType.SmallInt), new Column("CHARACTER_MAXIMUM_LENGTH", TdsType.Int),
            new Column("NUMERIC_PRECISION", TdsType.SmallInt), new Column("NUMERIC_SCALE", TdsType.SmallInt),
            new Column("SS_DATETIME_PRECISION", TdsType.SmallInt),
        };

        static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

        void Batch(Tokens t, string sql)
        {
            // Any batch that mentions sys.databases, in any spelling the pattern allows, is
            // replaced whole by a pg_database query, unlike SQL Server, which runs the text as
            // sent. Every other batch goes to PostgreSQL unchanged, so it must be PostgreSQL SQL
            // rather than T-SQL.
            if (Regex.IsMatch(sql, @"sys\.?databases", RegexOptions.IgnoreCase))
            {
                // ProcessReadOnly.GetDatabases: (name, system-or-distributor flag) per database.
                sql = "select datname::text as name, datistemplate or datname = 'postgres' as is_distributor from pg_database order by 1";
            }
            InTransaction(() =>
            {
                using (NpgsqlDataReader rd = Execute(new NpgsqlCommand(sql, pg)))
                {
                    do
                    {
                        if (rd.FieldCount > 0)
                        {
                            Result(t, rd, 0xFD);
                        }
                    }
                    while (rd.NextResult());
                }
            });
            t.Done(0xFD, 0, 0, 0);
        }

        void Rpc(Tokens t, Rd r, ref string proc)
        {
            int nameLength = r.U16();
            if (nameLength == 0xFFFF)
            {
                // SQL Server also accepts an RPC by a well-known procedure id, such as
                // sp_executesql; this stub refuses every one.
                throw new NotSupportedException("RPC by procedure id " + r.U16() + " is not supported.");
            }
            proc = r.Str(nameLength);
            // The RPC option flags are read and ignored here, whereas SQL Server honours them
            // (no-metadata, recompile).
            r.U16(); // option flags
            var ps = new List<Param>();
            while (r.Left > 0)
            {
                ps.Add(r.Param());
            }
            // Only the last two name parts are used, as schema and procedure, both lowercased. A
            // database part is dropped, where SQL Server would run the procedure in that database.
            string[] parts = proc.Split('.');
            for (int i = 0; i < parts.Length; i++)
            {
                parts[i] = parts[i].Trim('[', ']');
            }
            object[] outs = parts[parts.Length - 1].Equals("sp_procedure_params_100_managed", StringComparison.OrdinalIgnoreCase)
                ? DeriveParameters(t, ps) : Call(t, parts, ps);
            // The return status is always 0 here, unlike SQL Server, which sends the value of the
            // procedure's RETURN.
            t.ReturnStatus(0);
            for (int i = 0; i < ps.Count; i++)
            {
                if ((ps[i].Status & 0x01) != 0)
                {
                    t.ReturnValue(i, ps[i], outs[i]);
                }
            }
            t.Done(0xFE, 0, 0xE0, 0);
        }

        /// <summary>Calls the procedure's function by name; returns the OUTPUT values by parameter index.</summary>
        object[] Call(Tokens t, string[] parts, List<Param> ps)
        {
            var sql = new StringBuilder("select * from ");
            if (parts.Length > 1)
            {
                sql.Append(Quote(parts[parts.Length - 2].ToLowerInvariant())).Append('.');
            }
            sql.Append(Quote(parts[parts.Length - 1].ToLowerInvariant())).Append('(');
            var cmd = new NpgsqlCommand { Connection = pg };
            var outs = new object[ps.Count];
            for (int i = 0; i < ps.Count; i++)
            {
                outs[i] = ps[i].Value;
                if ((ps[i].Status & 0x02) == 0)
                {
                    // Sent as untyped text: PostgreSQL takes the type of the function's own parameter.
                    sql.Append(cmd.Parameters.Count > 0 ? ", " : "").Append(Quote(ps[i].Name.TrimStart('@').ToLowerInvariant()))
                        .Append(" => $").Append(cmd.Parameters.Count + 1);
                    cmd.Parameters.Add(new NpgsqlParameter { NpgsqlDbType = NpgsqlDbType.Unknown, Value = Text(ps[i].Value) ?? (object)DBNull.Value });
                }
            }
            cmd.CommandText = sql.Append(')').ToString();
            InTransaction(() =>
            {
                var cursors = new List<string>();
                using (NpgsqlDataReader rd = Execute(cmd))
                {
                    // Refcursor or OUTPUT columns: rows of cursors and output values; otherwise a result set
                    // (RETURNS TABLE), or nothing (void).
                    bool single = false;
                    for (int c = 0; c < rd.FieldCount; c++)
                    {
                        single |= rd.GetDataTypeName(c) == "refcursor" || OutputIndex(ps, rd.GetName(c)) >= 0;
                    }
                    if (!single)
                    {
                        if (rd.FieldCount != 1 || rd.GetDataTypeName(0) != "void")
                        {
                            Result(t, rd, 0xFF);
                        }
                        return;
                    }
                    while (rd.Read())
                    {
                        for (int c = 0; c < rd.FieldCount; c++)
                        {
                            int i = OutputIndex(ps, rd.GetName(c));
                            if (rd.GetDataTypeName(c) == "refcursor")
                            {
                                if (!rd.IsDBNull(c))
                                {
                                    cursors.Add(rd.GetString(c));
                                }
                            }
                            else if (i >= 0)
                            {
                                outs[i] = rd.GetValue(c);
                            }
                        }
                    }
                }
                foreach (string name in cursors)
                {
                    using (NpgsqlDataReader rd = Execute(new NpgsqlCommand("fetch all from " + Quote(name), pg)))
                    {
                        Result(t, rd, 0xFF);
                    }
                }
            });
            return outs;
        }

        static int OutputIndex(List<Param> ps, string column) =>
            ps.FindIndex(p => (p.Status & 0x01) != 0 && string.Equals(p.Name.TrimStart('@'), column, StringComparison.OrdinalIgnoreCase));

        static string Text(object v)
        {
            switch (v)
            {
                case null:
                    return null;
                case bool b:
                    return b ? "true" : "false";
                case DateTime d:
                    return d.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture);
                case byte[] bytes:
                    return "\\x" + Convert.ToHexString(bytes);
                default:
                    return Convert.ToString(v, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>Answers SqlCommandBuilder.DeriveParameters from pg_proc.</summary>
        object[] DeriveParameters(Tokens t, List<Param> ps)
        {
            Func<string, object> arg = n => ps.Find(p => string.Equals(p.Name, n, StringComparison.OrdinalIgnoreCase))?.Value ?? DBNull.Value;
            var cmd = new NpgsqlCommand(ParamsQuery, pg);
            cmd.Parameters.AddWithValue(NpgsqlDbType.Text, arg("@procedure_name"));
            cmd.Parameters.AddWithValue(NpgsqlDbType.Text, arg("@procedure_schema"));
            var rows = new List<object[]>();
            using (NpgsqlDataReader rd = Execute(cmd))
            {
                uint oid = 0;
                while (rd.Read() && (rows.Count == 0 || rd.GetFieldValue<uint>(0) == oid))
                {
                    if (rows.Count == 0)
                    {
                        oid = rd.GetFieldValue<uint>(0);
                        rows.Add(new object[] { "@RETURN_VALUE", (short)4, (short)8, null, null, null, null });
                    }
                    string mode = rd.GetString(2), type = rd.IsDBNull(3) ? null : rd.GetString(3);
                    if (type == null || mode == "t" || (mode == "o" && type == "refcursor"))
                    {
                        continue;
                    }
                    // SqlDbType: BigInt 0, Bit 2, DateTime 4, Float 6, Int 8, NVarChar 12, Real 13, TinyInt 20, VarBinary 21
                    short sqlType = type == "integer" ? (short)8 : type == "smallint" ? (short)20 : type == "bigint" ? (short)0
                        : type == "boolean" ? (short)2 : type == "double precision" ? (short)6 : type == "real" ? (short)13
                        : type.StartsWith("timestamp") || type == "date" ? (short)4 : type == "bytea" ? (short)21 : (short)12;
                    rows.Add(new object[]
                    {
                        "@" + (rd.IsDBNull(1) ? "p" + rows.Count : rd.GetString(1)), mode == "i" || mode == "v" ? (short)1 : (short)2,
                        sqlType, sqlType == 12 || sqlType == 21 ? (object)0 : null, null, null, null,
                    });
                }
            }
            running = null;
            t.ColMetadata(ParamsColumns);
            foreach (object[] row in rows)
            {
                t.Row(ParamsColumns, row);
            }
            t.Done(0xFF, 0x11, 0xC1, rows.Count);
            return new object[ps.Count];
        }

        /// <summary>Sends a result set: COLMETADATA, ROWs and a DONE (DONEINPROC inside an RPC).</summary>
        void Result(Tokens t, NpgsqlDataReader rd, int done)
        {
            var cols = new Column[rd.FieldCount];
            for (int c = 0; c < cols.Length; c++)
            {
                Type ft = rd.GetFieldType(c);
                cols[c] = new Column(rd.GetName(c), ft == typeof(int) ? TdsType.Int : ft == typeof(short) ? TdsType.TinyInt
                    : ft == typeof(long) ? TdsType.BigInt : ft == typeof(bool) ? TdsType.Bit : ft == typeof(double) ? TdsType.Float
                    : ft == typeof(float) ? TdsType.Real : ft == typeof(DateTime) ? TdsType.DateTime
                    : ft == typeof(byte[]) ? TdsType.VarBinaryMax : TdsType.NVarCharMax);
            }
            t.ColMetadata(cols);
            long n = 0;
            var values = new object[cols.Length];
            while (rd.Read())
            {
                if (Volatile.Read(ref attention) == 1)
                {
                    throw new OperationCanceledException("Attention");
                }
                rd.GetValues(values);
                t.Row(cols, values);
                n++;
            }
            t.Done(done, 0x11, 0xC1, n);
        }

        NpgsqlDataReader Execute(NpgsqlCommand cmd)
        {
            running = cmd;
            if (Volatile.Read(ref attention) == 1)
            {
                throw new OperationCanceledException("Attention");
            }
            return cmd.ExecuteReader();
        }

        /// <summary>Runs a request in the client's transaction (under a save point, so a failed call leaves it usable)
        /// or, when the client has none, in a local one (refcursors need a transaction).</summary>
        void InTransaction(Action a)
        {
            NpgsqlTransaction local = tx == null ? pg.BeginTransaction() : null;
            tx?.Save("tds_call");
            try
            {
                a();
                running = null;
                if (local != null) local.Commit(); else tx.Release("tds_call");
            }
            catch
            {
                running = null;
                try
                {
                    if (local != null) local.Rollback(); else tx.Rollback("tds_call");
                }
                catch (Exception)
                {
                }
                throw;
            }
            finally
            {
                local?.Dispose();
            }
        }
    }
}
