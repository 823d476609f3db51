namespace DradaVia.VisualAssist
{
    // Keys of VA's quick info properties (VaQuickInfoUtils.SetQIProperty/TryGetQIProperty); no key is used yet.
    public enum VaQIProperty
    {
    }
}
