namespace WASenderPro.Core;

/// <summary>Numbers that asked not to be contacted, as a JSON array in data/optout.json.</summary>
public sealed class OptOutStore : JsonStore<List<string>>
{
    public OptOutStore() : base("optout.json") { }

    public List<string> All() => Load();
}
