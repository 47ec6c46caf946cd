namespace Plugin.App.Models.Configs
{
    /// <summary>
    /// Regular and BusinessLunch are the box types a placement can ask for first.
    /// </summary>
    public enum BoxType
    {
        Regular,        // Обычные боксы
        BusinessLunch   // Боксы для бизнес-ланча
    }
}
