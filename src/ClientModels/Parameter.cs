namespace ClientModels
{
    /// <summary>
    /// One Key/Value item of a request or reply; public for XmlSerializer.
    /// </summary>
    public class Parameter
    {
        public string Key { get; set; }

        public string Value { get; set; }
    }
}
