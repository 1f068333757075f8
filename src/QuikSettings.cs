/// <summary>
/// Stores three key strings, an automatic-connect flag and a Lots flag.
/// </summary>
public class QuikSettings
{

    public string MoexKey { get; set; }

    public string MoexClientKey { get; set; }

    public string FuturesKey { get; set; }

    public bool AutoConnect { get; set; }

    public bool Lots { get; set; }
}
