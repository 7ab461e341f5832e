/*
 * Maps a user's roles to connector event user types. A null user, null roles or an empty role set
 * gives a single NA entry. Otherwise each role check that matches appends one type, in a fixed
 * order that ends with Admin. A user whose roles match none of the checks gets an empty list, not
 * NA.
 */
using System.Collections.Generic;
using System.Linq;
using MeldaRix.Api.Client.Models;

namespace MeldaRix.StorageCenter.Connector.Web.Shared.EventAnalytics
{
    public class MeldaRixClientUtility : IMeldaRixClientUtility
    {
        public IEnumerable<SafeEnum<ConnectorEventUserType>> GetConnectorEventUserTypes(User sfUser)
        {
            if (sfUser == null || sfUser.Roles == null || sfUser.Roles.Count() == 0)
            {
                return new List<SafeEnum<ConnectorEventUserType>> {
                    ConnectorEventUserType.NA
                };
            }

            List<SafeEnum<ConnectorEventUserType>> connectorEventUserTypes = new List<SafeEnum<ConnectorEventUserType>>();

            // Example: roles {EmployeeUser, TrialUser, Admin} give [Employee, Trial, Admin], in
            // the order of these checks.
            if (sfUser.Roles.Contains(UserRole.EmployeeUser))
            {
                connectorEventUserTypes.Add(ConnectorEventUserType.Employee);
            }

            if (sfUser.Roles.Contains(UserRole.AdminPortalUser))
            {
                connectorEventUserTypes.Add(ConnectorEventUserType.AdminPortal);
            }

            if (sfUser.Roles.Contains(UserRole.SalesDemoUser))
            {
                connectorEventUserTypes.Add(ConnectorEventUserType.ConnectorDemo);
            }

            if (sfUser.Roles.Contains(UserRole.TrialUser))
            {
                connectorEventUserTypes.Add(ConnectorEventUserType.Trial);
            }

            // Admin is added at most once, even when the user holds several admin roles.
            if (sfUser.Roles.Any(IsAdminRole))
            {
                connectorEventUserTypes.Add(ConnectorEventUserType.Admin);
            }

            return connectorEventUserTypes;
        }

        private bool IsAdminRole(SafeEnum<UserRole> role)
        {
            // The >= test uses the ordering SafeEnum defines, so any role ordered at or above
            // GroupAdmin counts as an admin role.
            return (
                role == UserRole.Admin ||
                role >= UserRole.GroupAdmin ||
                role == UserRole.PowerUser ||
                role == UserRole.StorageCenterAdmin ||
                role == UserRole.SAMLProvisioningAdmin
            );
        }
    }
}
