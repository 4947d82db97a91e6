/*
 * Products handled; UnKnown is 0, so it is the default for an unset value.
 */
namespace myGPBuddyWidgetManager.Data
{
    public enum ProductType
    {
        UnKnown = 0,
        BuddyWidget = 1,
        BuddyWidgetManager = 2
    }
}
