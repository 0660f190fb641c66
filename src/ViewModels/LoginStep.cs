/*
 * Names the three login steps: brokers, servers and credentials.
 */
namespace MT4Platform.Mobile.ViewModels;

public enum LoginStep { Brokers, Servers, Credentials }
