/*
 * Records in the database whether an authenticated user is an administrator for an application
 * and, if not, the role XML carried by its principal. A PulsePrincipal wrapper is unwrapped first,
 * so the checks apply to the principal it holds. The stored procedure's parameter set is fetched
 * by name, filled, and the procedure is run once.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using TracerX;

using Melretro.Newsfeed.Core;
using Melretro.Newsfeed.Shared;
using Melretro.Newsfeed.Shared.DataModel;
using Melretro.Newsfeed.Shared.Security;

namespace Melretro.Newsfeed.Service.Business
{
    class Authorization : ProcessBase
    {
        private static readonly Logger Log = Logger.GetLogger("Authorization");

        private const string UpdateApplicationUserSids = "p_UpdateApplicationUserSids";

        //--------------------------------------------------------------------------
        public static void MapPulsePrincipal(int pulseUserId, int applicationId, IPrincipal principal)
        {
            // The defaults mean admin with a database null for roles. Only a SQLdmPrincipal whose
            // identity is a SQLdmIdentity can turn admin off.
            bool isAdmin = true;
            object xml = DBNull.Value;

            PulsePrincipal pulsePrincipal = principal as PulsePrincipal;
            if (pulsePrincipal != null)
                principal = pulsePrincipal.AuthenticatedPrincipal;

            SQLdmPrincipal sqldmPrincipal = principal as SQLdmPrincipal;
            if (sqldmPrincipal != null)
            {
                SQLdmIdentity id = sqldmPrincipal.Identity as SQLdmIdentity;
                if (id != null)
                    isAdmin = id.IsSQLdmAdmin;

                // Role XML is sent only for non-admins, so admins are stored with DBNull.
                if (!isAdmin)
                    xml = sqldmPrincipal.GetRoleXml();
            }

            // Each key set below must exist in the returned dictionary, or the indexer throws
            // KeyNotFoundException.
            Dictionary<string, IDataParameter> parameters = GetSPParameterSet(UpdateApplicationUserSids);

            parameters["@AppId"].Value   = applicationId;
            parameters["@UserId"].Value  = pulseUserId;
            parameters["@IsAdmin"].Value = isAdmin;
            parameters["@SidXML"].Value  = xml;

            ExecuteNonQuery(UpdateApplicationUserSids, CommandType.StoredProcedure, parameters);
        }
    }
}
