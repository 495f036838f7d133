using EldaTor.Models;

namespace EldaTor.ViewModels;

/// <summary>Loading comes first: it is the default, shown until the first screen is known.</summary>
public enum ScreenKind { Loading, Login, Code, Link, Home }

public enum TabKind { Keys, Connect, Profile, About }

public enum OverlayKind { None, Key, Servers, Plans, Devices, Stats, Referral, Notifications, Topup, Admin }

/// <summary>One row of the Welcome page's server list.</summary>
public sealed record ServerListItem(int Num, string Line, string PingText, Server Server);
