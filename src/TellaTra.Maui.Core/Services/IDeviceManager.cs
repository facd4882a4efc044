/*
 * An interface only: implementers supply the app identifiers, close context menus, log exceptions
 * and set up ads.
 */
using System;

namespace TellaTra.Maui.Services;

public interface IDeviceManager
{
    string ApplicationId { get; }
    string BaseUrl { get; }
    void CloseLastContextMenu();
    void LogException(Exception e);
    void InitAds();
}
