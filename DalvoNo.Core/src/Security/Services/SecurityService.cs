using DalvoNo.Core.Base;
using DalvoNo.Core.Security.Entities;
using DalvoNo.Core.Security.Models;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using System.Collections.Concurrent;
using Prism.Mvvm;

namespace DalvoNo.Core.Security.Services;

/// <summary>
/// Central security service. Implements ISecurityService with a change-notification
/// event raised whenever permissions or the admin session change.
/// </summary>
public sealed class SecurityService<TCatalog, TRolePermission, TUserPermission>
    : BindableBase, ISecurityService, INotifyPropertyChanged
    where TCatalog : class
    where TRolePermission : class
    where TUserPermission : class
{
    private readonly IApplicationSettings _applicationSettings;
    private readonly Func<DbContext> _dbFactory;
    private readonly ISecurityRoleProvider _roleProvider;
    private readonly PermissionPropertyNameMapping _propNames;

    private int? _currentUserId;
    private bool _isAdminSession;

    // Immutable snapshot — swapped wholesale, so readers never need a lock
    private PermissionSet _permissions = new([]);

    /// <summary>
    /// Per-user sets used by CanExecuteAsAsync. Every LoadPermissions call clears them all, not
    /// just the current user's.
    /// </summary>
    private readonly ConcurrentDictionary<int, PermissionSet> _permissionCache = new();

    public SecurityService(
        Func<DbContext> dbFactory,
        ISecurityRoleProvider roleProvider,
        IApplicationSettings applicationSettings,
        PermissionPropertyNameMapping? propNames = null)
    {
        _applicationSettings = applicationSettings;
        _dbFactory = dbFactory;
        _roleProvider = roleProvider;
        _propNames = propNames ?? new();
    }

    #region Public surface

    public int? CurrentUserId
    {
        get => _currentUserId;
        set
        {
            _currentUserId = value;
            OnPropertyChanged(nameof(CurrentUserId));
            OnPropertyChanged(nameof(IsAuthenticated));
        }
    }

    public bool IsAdminSession
    {
        get => _isAdminSession;
        set
        {
            _isAdminSession = value;
            OnPropertyChanged(nameof(IsAdminSession));
            OnPropertyChanged(nameof(IsAuthenticated));
            // Only IsAdminSession raises SecurityChanged. Setting CurrentUserId raises property
            // notifications but not SecurityChanged.
            RaiseChanged();
        }
    }

    /// <summary>Administrators are always authenticated regardless of CurrentUserId.</summary>
    public bool IsAuthenticated
    {
        get
        {
            if (_isAdminSession) return true; // ← admin skips the login screen
            // In multi-user mode a positive id is required, so null, 0 and negatives count as
            // signed out. In single-user mode authentication holds only while no user id is set.
            if (_applicationSettings?.IsMultiUserMode ?? false)
                return _currentUserId > 0;
            return _currentUserId == null;
        }
    }

    public PermissionSet CurrentPermissions => _permissions;

    // Central switch: everything in the UI layer calls this one property instead of
    // re-checking IsMultiUserMode + IsAdminSession every time
    private bool IsBypassed =>
        !_applicationSettings.IsMultiUserMode || _isAdminSession;

    #endregion

    #region CurrentUser property

    private string? currentUser;
    public string CurrentUser
    {
        // In single-user mode always "Admin".
        // In multi-user mode the caller sets this after login.
        get => _applicationSettings.IsMultiUserMode ? currentUser : "Admin";
        set { if (SetProperty(ref currentUser, value)) OnPropertyChanged(nameof(CurrentUser)); }
    }
    #endregion

    #region Permission checks (all go through CurrentPermissions)

    /// <summary>
    /// Core permission check for the CURRENT session.
    /// Is a synchronous, in-memory HashSet lookup.
    /// </summary>
    /// <remarks>
    /// Single-user mode and administrator sessions are bypassed and always return true.
    /// <br />
    /// Otherwise the cached <see cref="PermissionSet"/> loaded by
    /// <see cref="LoadPermissions"/> is consulted; the database is not queried per access.
    /// </remarks>
    public bool CanExecute(object resource, object action)
    {
        // Bypass is checked before any lookup, so single-user mode or an admin session grants
        // everything, including keys that are explicitly denied.
        if (IsBypassed) return true;
        return _permissions.IsGranted(resource, action);
    }

    /// <summary>Combined key overload, e.g., CanExecute("User:Create").</summary>
    public bool CanExecute(string permissionKey)
    {
        if (IsBypassed) return true;
        // Splits at the first colon only, so "Report:Export:Pdf" becomes resource "Report" and
        // action "Export:Pdf". A key with no colon is denied.
        var parts = permissionKey.Split(':', 2);
        return parts.Length == 2 && _permissions.IsGranted(parts[0], parts[1]);
    }

    /// <summary>
    /// Specific-user check. Used for impersonation or admin tools.
    /// Delegates to cache first; only hits DB on a cache miss.
    /// </summary>
    public async Task<bool> CanExecuteAsAsync(int userId, string resource, string action)
    {

        // Single-user mode bypasses here, and an admin session only for the admin's 0 (AppCommand);
        // any other user's own permissions are checked.
        if (!_applicationSettings.IsMultiUserMode || (_isAdminSession && userId == 0))
            return true;

        if (string.IsNullOrEmpty(resource) || string.IsNullOrEmpty(action))
            return false;

        var perms = await GetOrLoadPermissionsAsync(userId);

        return perms.IsGranted(resource, action);
    }
    #endregion

    #region Reloading and Notification

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Call this after loading permissions from DB (login, role change, impersonation).
    /// Raises the change notification once the new permissions are in place.
    /// </summary>
    public void LoadPermissions(IEnumerable<PermissionEntry> entries)
    {
        _permissions = new PermissionSet(entries);
        _permissionCache.Clear();// Clear cache because permissions changed

        // Raise the change notification on the UI thread
        if (Application.Current?.Dispatcher?.CheckAccess() == false)
            Application.Current.Dispatcher.Invoke(RaiseChanged);
        else
            RaiseChanged();
    }

    public async Task SetUserAsync(int userId, string userName)
    {
        // Read afresh at each log-in, so a role changed since is seen.
        _permissionCache.TryRemove(userId, out _);
        var perms = await GetOrLoadPermissionsAsync(userId);
        CurrentUserId = userId;
        CurrentUser = userName;
        _permissions = perms;
        // Set last: it raises SecurityChanged once the new user and permissions are in place.
        IsAdminSession = false;
    }

    private async Task<PermissionSet> GetOrLoadPermissionsAsync(int userId)
    {
        // 1. Try to read the cache direectly
        if (_permissionCache.TryGetValue(userId, out var cached))
            return cached;

        // 2. If there is no cache, attempt to lazily load
        using var db = _dbFactory();

        var roleIds = await _roleProvider.GetRoleIdsForUserAsync(db, userId);

        var entries = await PermissionQueries.FlattenAsync<TCatalog, TRolePermission, TUserPermission,
            int, int>(db, roleIds, userId, _propNames);

        var perms = new PermissionSet(entries);

        // Concurrent misses for the same user can each load from the database. The last write
        // wins, and the results should be identical.
        _permissionCache[userId] = perms;

        return perms;
    }

    private void RaiseChanged() => SecurityChanged?.Invoke(this, EventArgs.Empty);
    private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    /// <summary>
    /// Initialized with an empty delegate, so the event is never null even with no subscribers.
    /// </summary>
    public event EventHandler SecurityChanged = delegate { };
    #endregion
}
