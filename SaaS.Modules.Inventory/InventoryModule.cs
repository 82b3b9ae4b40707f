/*
 * Declares an empty public class with no members in the inventory module namespace.
 */
namespace SaaS.Modules.Inventory
{
    public class InventoryModule
    {
    }
}
