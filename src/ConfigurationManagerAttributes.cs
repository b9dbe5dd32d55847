namespace ComfortCalc
{
    /// Settings for how a configuration manager shows an entry, handed over in its description's
    /// tags.
    internal sealed class ConfigurationManagerAttributes
    {
        public int? Order;
        public bool? ShowRangeAsPercent;
        public bool? Browsable;
    }
}
