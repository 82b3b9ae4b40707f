/*
 * Lists every permission key a role can be granted, as one fixed, read-only list of strings in
 * Module.Action form.
 */
namespace SaaS.Domain.Constants;

/// <summary>
/// The permission keys a role may hold, as AdministrationService lists them.
/// </summary>
public static class Permissions
{
    /// <summary>
    /// 32 keys; the text before the dot groups them by area, for example seven Vouchers keys
    /// running from View to Reverse.
    /// </summary>
    public static readonly IReadOnlyList<string> AllPermissions = new[]
    {
        "Vouchers.View",
        "Vouchers.Create",
        "Vouchers.EditDraft",
        "Vouchers.Approve",
        "Vouchers.Post",
        "Vouchers.Cancel",
        "Vouchers.Reverse",
        "Accounts.Manage",
        "FiscalYears.Manage",
        "Sales.View",
        "Sales.Create",
        "Sales.Approve",
        "Sales.Post",
        "Customers.Manage",
        "Purchases.View",
        "Purchases.Create",
        "Purchases.Approve",
        "Purchases.Post",
        "Vendors.Manage",
        "Inventory.View",
        "Inventory.Manage",
        "Inventory.Adjust",
        "Inventory.Transfer",
        "Banking.View",
        "Banking.Transfer",
        "Banking.Reconcile",
        "Reports.View",
        "Reports.Export",
        "Users.Manage",
        "Roles.Manage",
        "AuditLog.View",
        "Subscriptions.Manage"
    };
}
