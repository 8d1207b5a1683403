/*
 * Enumerates the two values a filter item's type can take.
 */
namespace ClientUpdater.Tasks
{
    public enum FilterItemType
    {
        AnyType,
        Folder
    }
}
