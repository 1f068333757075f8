/// <summary>
/// Stores a public and private key pair and an automatic-connect flag.
/// </summary>
public class BinanceSettings
{

    public string PublicKey { get; set; }

    public string PrivateKey { get; set; }

    public bool AutoConnect { get; set; }
}
