/*
 * Declares an empty class for the subscriptions module; it has no members.
 */
namespace SaaS.Modules.Subscriptions;

public class SubscriptionsModule
{
}
