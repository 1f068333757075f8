/*
 * Stores trading settings for the Moex, Futures and Crypto markets, each with a volume string, an
 * enable flag and a start and end time. It also stores an Nyse volume, Token and TelegramId
 * strings, and a RiskControl flag.
 */
using System;

public class TradingSettings
{

    public string MoexVolume { get; set; }

    public string FuturesVolume { get; set; }

    public string CryptoVolume { get; set; }

    public string NyseVolume { get; set; }

    public bool MoexEnable { get; set; }

    public bool FuturesEnable { get; set; }

    public bool CryptoEnable { get; set; }

    /// <summary>
    /// Each start and end value is a full DateTime, and nothing here limits it to a time of day or
    /// requires the start to come before the end.
    /// </summary>
    public DateTime MoexTimeStart { get; set; }

    public DateTime MoexTimeEnd { get; set; }

    public DateTime FuturesTimeStart { get; set; }

    public DateTime FuturesTimeEnd { get; set; }

    public DateTime CryptoTimeStart { get; set; }

    public DateTime CryptoTimeEnd { get; set; }

    public string Token { get; set; }

    public string TelegramId { get; set; }

    public bool RiskControl { get; set; }
}
