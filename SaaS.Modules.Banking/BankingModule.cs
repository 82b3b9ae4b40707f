/*
 * Declares an empty banking module class whose constructor takes no arguments and does nothing.
 */
namespace SaaS.Modules.Banking;

public class BankingModule
{
    public BankingModule() { }
}
