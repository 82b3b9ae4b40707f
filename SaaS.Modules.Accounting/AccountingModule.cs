/*
 * Declares an empty, memberless class in the accounting module namespace.
 */
namespace SaaS.Modules.Accounting;

public class AccountingModule
{
}
