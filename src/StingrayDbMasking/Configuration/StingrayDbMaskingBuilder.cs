using StingrayDbMasking.Providers;

namespace StingrayDbMasking.Configuration;

/// <summary>Collects the masking providers; a caller picks one from Providers.</summary>
public sealed class StingrayDbMaskingBuilder
{
    private readonly List<MaskingProviderBase> _providers = [];

    public IReadOnlyList<MaskingProviderBase> Providers => _providers;

    public StingrayDbMaskingBuilder AddProvider<TProvider>() where TProvider : MaskingProviderBase, new()
    {
        _providers.Add(new TProvider());
        return this;
    }
}
