using DalvoNo.Core.Security.Models;
using System;
using System.Collections.Generic;

namespace DalvoNo.Core.Security.Services
{
    /// <summary>
    /// Holds the current user, session flags and permissions; raises SecurityChanged when they
    /// change.
    /// </summary>
    public interface ISecurityService
    {
        int? CurrentUserId { get; set; }

        string CurrentUser { get; set; }
        bool IsAuthenticated { get; }
        bool IsAdminSession { get; set; }

        PermissionSet CurrentPermissions { get; }

        /// <summary>
        /// The resource and the action are typed as object, so both can be passed as enums or
        /// strings.
        /// </summary>
        bool CanExecute(object resource, object action);

        bool CanExecute(string permissionKey);

        /// <summary>
        /// Checks another user's rights instead of the current user's; asynchronous because it can
        /// need a lookup.
        /// </summary>
        Task<bool> CanExecuteAsAsync(int userId, string resource, string action);

        event EventHandler SecurityChanged;

        /// <summary>
        /// Replaces the current permissions with the given entries.
        /// </summary>
        void LoadPermissions(IEnumerable<PermissionEntry> entries);

        /// <summary>
        /// Makes the given user the current one (not an admin session): his id, his name and his
        /// permissions, loaded as CanExecuteAsAsync loads them.
        /// </summary>
        Task SetUserAsync(int userId, string userName);
    }
}
