namespace IxveLor.Infrastructure.ApiClient;

/// <summary>The admin panel's global search answer: one group of hits per section the server searched.</summary>
public class AdminSearchResult
{
    public List<AdminSearchGroup> Groups { get; set; } = new();
}

/// <summary>One searched section ("accounts", "orders", "licenses", "machines", "tickets").</summary>
public class AdminSearchGroup
{
    public string Key { get; set; } = string.Empty;
    public List<AdminSearchHit> Items { get; set; } = new();
    /// <summary>All matches in the section, of which <see cref="Items"/> are the first.</summary>
    public int Total { get; set; }
    /// <summary>The section holds matches the signed-in role may not see.</summary>
    public bool Restricted { get; set; }
}

/// <summary>One search hit as the shell lists it.</summary>
public class AdminSearchHit
{
    public string Title { get; set; } = string.Empty;
    public string Subtitle { get; set; } = string.Empty;
}
