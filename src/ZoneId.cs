namespace SovietRoom
{
    /// <summary>
    /// The two hiding places; ShortcutItem.Zone stores it in room.json.
    /// </summary>
    public enum ZoneId
    {
        Carpet,
        Balcony
    }
}
