namespace Fennorix.Model.DataObjects
{
    /// <summary>
    /// One entry of the settings list: a switch (IsEnabled) or a hidden value.
    /// </summary>
    public class Setting
    {
        public string Name { get; set; }
        public string Text { get; set; }
        public string Description { get; set; }
        public bool IsEnabled { get; set; }
        public string Value { get; set; }
        public bool IsBasic { get; set; }
        public bool IsHidden { get; set; }
        public int Rank { get; set; }
        public bool UpdateGuestList { get; set; }
        public string MessageOnChanged { get; set; }
    }
}
