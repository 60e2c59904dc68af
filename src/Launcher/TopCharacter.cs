namespace Launcher
{
    /// <summary>
    /// One entry of the /Top/Level/ array. Rank is not in the JSON; TopLvlViewModel sets it.
    /// </summary>
    public class TopCharacter
    {
        public int Rank { get; set; }
        public string Name { get; set; } = "";
        public int Level { get; set; }
        public string Guild { get; set; } = "";
    }
}
