namespace The_Book_Of_Stones;

/// <summary>
/// Tells the unnamed amulets of the Unnamed Products plug-in from the ordinary ones.
/// </summary>
public static class UnnamedAmuletSupport
{
    /// <summary>
    /// True only while that plug-in is loaded, the item's object name contains the given name and
    /// the plug-in itself reports the object as unnamed; the same check as the unnamed book's.
    /// </summary>
    public static bool IsUnnamedAmulet(Item item, string name)
    {
        return BookUsageRestrictions.IsUnnamedItem(item, name);
    }
}
