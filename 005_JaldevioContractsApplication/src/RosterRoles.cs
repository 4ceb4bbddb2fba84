/*
 * Three lowercase string constants give each roster role one fixed spelling.
 */
namespace Jaldevio.Contracts.Application;

/// <summary>Roster roles (closed set).</summary>
public static class RosterRoles
{
    public const string Cashier = "cashier";
    public const string Supervisor = "supervisor";
    public const string Manager = "manager";
}
