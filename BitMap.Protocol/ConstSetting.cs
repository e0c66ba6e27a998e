namespace BitMap.Protocol
{
    /// <summary>
    /// Constants shared by the setting page models.
    /// </summary>
    public static class ConstSetting
    {
        /// <summary>
        /// The padding that category names carry so that the property grid sorts them, e.g. the
        /// leading space of " Basic Info"
        /// </summary>
        /// <returns>the characters to trim from a category name</returns>
        public static char[] TrimChar()
        {
            return new char[] { ' ' };
        }
    }
}
