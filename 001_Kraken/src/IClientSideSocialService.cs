using System;

/// <summary>
/// This is client-side only: a true result from IsClientSideLoggedIn does not mean the server
/// accepts the login.
/// </summary>
public interface IClientSideSocialService
{
    /// <summary>
    /// Returns whether the service is logged in client-side (regardless of server logic, e.g. entitlements).
    /// </summary>
    /// <returns>true if logged in, false otherwise.</returns>
    bool IsClientSideLoggedIn();

    /// <summary>
    /// Log into the service in the client, no server logic involved. Will automatically log in on success. Fails if
    /// user exits ui is required for login.
    /// </summary>
    /// <param name="completionCallback">The callback to invoke on completion of the login attempt. Passes true to the
    /// call back on success, false on failures.</param>
    void ClientSideLogin(Action<bool> completionCallback);

    /// <summary>
    /// Logout of the service in the client, no server logic involved.
    /// </summary>
    void ClientSideLogout();

    /// <summary>
    /// Retreive a user friendly version of the currently logged in profile/account/etc for this service. Such as
    /// username or gamertag. If not available, should have localization support as false and Text supplied, as should
    /// avoid any ids or otherwise that would appear like a 'login issue' to the user.
    /// </summary>
    /// <returns>The user friendly name for this user.</returns>
    string GetClientSideUserFriendlyName();
}
