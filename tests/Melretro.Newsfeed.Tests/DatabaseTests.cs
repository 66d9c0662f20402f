/*
 * Calls stored procedures in-process through ProcessBase, building each parameter set from the
 * procedure's own list and filling values by name. xUnit creates a new instance for every test, so
 * the constructor runs Service.UseDatabase before each test. The tests cover reading rows, a
 * second result set and an output parameter from one call. They also cover a transaction scope
 * that discards writes unless completed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Transactions;
using Melretro.Newsfeed.Core;
using Melretro.Newsfeed.Core.Database;
using Xunit;

namespace Melretro.Newsfeed.Tests
{
    /// <summary>
    /// Database access in-process through lib's ProcessBase, against the running SQL Server stand-in
    /// and the PostgreSQL database behind it.
    /// </summary>
    public class DatabaseTests
    {
        public DatabaseTests()
        {
            Service.UseDatabase();
        }

        static Dictionary<string, IDataParameter> Parameters(string procedure, params object[] namesAndValues)
        {
            Dictionary<string, IDataParameter> parameters = ProcessBase.GetSPParameterSet(procedure);
            for (int i = 0; i < namesAndValues.Length; i += 2)
                parameters[(string)namesAndValues[i]].Value = namesAndValues[i + 1];
            return parameters;
        }

        static int AddUser(string email, string firstName, string lastName)
        {
            // @Id starts as DBNull and is filled in by the procedure. It is read back as an int
            // once the call returns.
            Dictionary<string, IDataParameter> parameters = Parameters("p_AddUser", "@Email", email, "@FirstName", firstName,
                "@LastName", lastName, "@Id", DBNull.Value);
            ProcessBase.ExecuteNonQuery("p_AddUser", CommandType.StoredProcedure, parameters);
            return (int)parameters["@Id"].Value;
        }

        static void SetConfigInfo(string name, string value)
        {
            ProcessBase.ExecuteNonQuery("p_SetConfigInfo", CommandType.StoredProcedure, Parameters("p_SetConfigInfo", "@Name", name, "@Value", value));
        }

        static object GetConfigInfo(string name)
        {
            // Returns the first column of the first row. The tests expect null for a name whose
            // write was never committed.
            return ProcessBase.ExecuteScalar("p_GetConfigInfo", CommandType.StoredProcedure, Parameters("p_GetConfigInfo", "@Name", name));
        }

        [Fact]
        public void ProcedureReturnsRowsSecondResultSetAndOutput()
        {
            // A unique last name keeps these three users apart from any other rows the name filter
            // could match.
            string lastName = Service.Unique("Db");
            int zed = AddUser(lastName + ".z@example.com", "Zed", lastName);
            int amy = AddUser(lastName + ".a@example.com", "Amy", lastName);
            int cal = AddUser(lastName + ".c@example.com", "Cal", lastName);

            // Page 0 of 2 per page: the page and one row beyond it, sorted by alias; with @Full the counts follow.
            Dictionary<string, IDataParameter> parameters = Parameters("p_GetDirectoryObjects", "@ObjectType", 3, "@NameFilter", "%" + lastName + "%",
                "@Page", 0, "@PageSize", 2, "@Full", true, "@Pages", DBNull.Value);
            List<int> ids = new List<int>();
            List<string> firstNames = new List<string>();
            List<string> counts = new List<string>();
            using (IDataReader reader = ProcessBase.ExecuteDataReader("p_GetDirectoryObjects", CommandType.StoredProcedure, parameters))
            {
                while (reader.Read())
                {
                    ids.Add(reader.GetInt32(0));
                    // Column 7 echoes the @ObjectType value 3 that was passed as the filter.
                    Assert.Equal(3, reader.GetByte(7));
                    Assert.False(reader.GetBoolean(4));
                    firstNames.Add(reader.GetString(9));
                }
                // The counts come as a second result set, read only after the rows are exhausted.
                Assert.True(reader.NextResult());
                while (reader.Read())
                    counts.Add(reader.GetInt32(0) + ":" + reader.GetInt32(1));
            }

            Assert.Equal(new[] { amy, cal, zed }, ids);
            Assert.Equal(new[] { "Amy", "Cal", "Zed" }, firstNames);
            Assert.Equal(new[] { amy + ":0", cal + ":0", zed + ":0" }, counts);
            // Three matches at 2 per page round up to 2 pages.
            Assert.Equal(2, parameters["@Pages"].Value);
        }

        [Fact]
        public void TransactionScopeRollsBackWithoutCompleteAndCommitsWithIt()
        {
            string name = Service.Unique("DbScope");
            // The scope is created through the Service.Business ProcessBase, yet the Core
            // ProcessBase calls inside it take part in it. The write is visible within the scope,
            // and disposing without Complete discards it.
            using (Melretro.Newsfeed.Service.Business.ProcessBase.NewTransactionScope(TransactionScopeOption.Required))
            {
                SetConfigInfo(name, "rolled back");
                Assert.Equal("rolled back", GetConfigInfo(name));
            }
            Assert.Null(GetConfigInfo(name));

            using (DatabaseTransactionScope scope = Melretro.Newsfeed.Service.Business.ProcessBase.NewTransactionScope(TransactionScopeOption.Required))
            {
                SetConfigInfo(name, "committed");
                // Complete before dispose makes the write survive the scope.
                scope.Complete();
            }
            Assert.Equal("committed", GetConfigInfo(name));
        }
    }
}
