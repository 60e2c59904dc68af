namespace Launcher
{
    /// <summary>
    /// One row of the Top Items list, filled by TopItemViewModel from the server's TopItemDto.
    /// </summary>
    public class TopItemRow
    {
        public int ItemType { get; set; }
        public string CharacterName { get; set; } = "";
        public string ItemName { get; set; } = "";
        public int Enhancement { get; set; }
    }
}
