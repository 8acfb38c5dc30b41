namespace Elrivia.GhTutor
{
    /// <summary>
    /// The display mode, stored as an int setting. Off and None are other names for English,
    /// ChineseOnly for Chinese and ChineseBilingual for Bilingual.
    /// </summary>
    internal enum LocalizationMode
    {
        English = 0,
        Off = 0,
        None = 0,
        Chinese = 1,
        ChineseOnly = 1,
        Bilingual = 2,
        ChineseBilingual = 2
    }
}
