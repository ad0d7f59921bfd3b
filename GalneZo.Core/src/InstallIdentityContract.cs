/*
 * Checks install identity inputs: tickets must be 32 lowercase hex characters, and claims must
 * match the product and session within fixed time windows.
 */
using System.Text.RegularExpressions;

namespace GalneZo.Core;

public static partial class InstallIdentityContract {
  public const string Product = "GalneZo.Windows.install.v1";
  [GeneratedRegex("^[a-f0-9]{32}$")] private static partial Regex TicketPattern();
  public static string Ticket(string value) => TicketPattern().IsMatch(value)
    ? value : throw new ClientFailure("invalid_installation_ticket");
  /// <summary>
  /// Example: with now 1000 and prepared 800, stamp must lie between 795 and 1005.
  /// </summary>
  public static bool ValidClaim(string product, long stamp, int session, long prepared, int expectedSession, long now) =>
    product == Product && session == expectedSession && prepared <= now && now - prepared <= 300
    && stamp >= prepared - 5 && stamp <= now + 5 && now - stamp <= 300;
}
