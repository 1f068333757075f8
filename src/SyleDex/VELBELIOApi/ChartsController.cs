/*
 * Opens a window with an hourly candlestick chart for one instrument, overlays one deal's entry,
 * stop and profit levels and the points where they were hit, then keeps the chart current from a
 * live feed. ShowChart loads history through GetCandles, which picks the data source from the
 * broker string for the strategy key. It turns the candles into an OHLC array that the plot, the
 * marker lookup in GetCandleIndexByTime and the live-update callbacks all share. GetFormat
 * supplies the price-label formatter, and GetCandleInterval maps the TimeSpan to the QUIK interval
 * for both history and subscription.
 */
using Binance.Net.Interfaces;
using CryptoExchange.Net.Sockets;
using QuikSharp;
using QuikSharp.DataStructures;
using ScottPlot;
using ScottPlot.Plottable;
using System.Drawing;
using System.Windows.Forms;


namespace SyleDex.VELBELIOApi
{
  class ChartsController
  {
    public static async void ShowChart(string str, string code, int dealId)
    {
      Form ChartForm = new Form();
      ChartForm.Text = "Chart " + code;
      ChartForm.SetBounds(10, 10, 600, 500);
      ChartForm.Icon = new Icon(SystemIcons.Asterisk, 40, 40);
      var Chart = new FormsPlot{ Name = "Chart", Width = 580, Height = 450 };
      // One-hour candles, and at most 500 of them; the same interval is passed to history, OHLC
      // construction and the live subscription, so they must stay in step.
      TimeSpan interval = new TimeSpan(1, 0, 0);
      int limit = 500;
      var candles = await GetCandles(code, interval, limit, str);
      // With no history there is nothing to draw, and the form is never shown.
      if (candles == null || candles.Count == 0) return;
      var prices = new OHLC[candles.Count];
      double[] tickPositions = new double[candles.Count];
      string[] tickLabels = new string[candles.Count];
      for (int i = 0; i < candles.Count; i++)
      {
        prices[i] = new OHLC(candles[i].open, candles[i].high, candles[i].low, candles[i].close, candles[i].time, interval, 0);
        tickPositions[i] = i;
        // Only every fifth candle gets a two-line date/time label (indices 0, 5, 10, ...), so 500
        // labels do not overlap.
        tickLabels[i] = i % 5 == 0 ? candles[i].time.ToString("dd.MM") + "\n" + candles[i].time.ToString("HH:mm") : "";
      }
      Chart.Plot.XTicks(tickPositions, tickLabels);
      var cndl = Chart.Plot.AddCandlesticks(prices);
      // Sequential places candles at x = 0, 1, 2, ... rather than at their times, which is why the
      // ticks above and the markers below use array indices.
      cndl.Sequential = true;
      Chart.Plot.XAxis.DateTimeFormat(false);
      Chart.Plot.YAxis.Ticks(true);
      Chart.Plot.YAxis2.Ticks(false);
      cndl.WickColor = Color.Black;
      cndl.YAxisIndex = 0;
      // A deal id that is not found leaves d null, so only the candles and the last-price line are
      // drawn.
      Deals d = DealsController.AdminDeals[str].Find(x => x.id == dealId);
      Func<double, string> dFunc = null;
      if (d != null)
      {
        // The deal's precision also formats the last-price label further down; without a deal that
        // label keeps the plot's default format.
        dFunc = GetFormat(d.precision);
        var enter1Line = Chart.Plot.PlotHLine(d.enter1, Color.Blue, 1, null, false, Double.NegativeInfinity, double.PositiveInfinity);
        enter1Line.PositionLabel = true;
        enter1Line.PositionFormatter = dFunc;
        enter1Line.YAxisIndex = 0;
        enter1Line.PositionLabelBackground = Color.Blue;
        var stopLossLine = Chart.Plot.PlotHLine(d.stop, Color.Red, 1, null, false, Double.NegativeInfinity, double.PositiveInfinity);
        stopLossLine.PositionLabel = true;
        stopLossLine.PositionFormatter = dFunc;
        stopLossLine.YAxisIndex = 0;
        stopLossLine.PositionLabelBackground = Color.Red;

        // A zero profit level means it is unset and gets no line.
        if (d.profit1 != 0)
        {
          var profit1Line = Chart.Plot.PlotHLine(d.profit1, Color.Green, 1, null, false, Double.NegativeInfinity, double.PositiveInfinity);
          profit1Line.PositionFormatter = dFunc;
          profit1Line.PositionLabel = true;
          profit1Line.YAxisIndex = 0;
          profit1Line.PositionLabelBackground = Color.Green;
        }

        if (d.profit2 != 0)
        {
          var profit2Line = Chart.Plot.PlotHLine(d.profit2, Color.Green, 1, null, false, Double.NegativeInfinity, double.PositiveInfinity);
          profit2Line.PositionLabel = true;
          profit2Line.PositionFormatter = dFunc;
          profit2Line.YAxisIndex = 0;
          profit2Line.PositionLabelBackground = Color.Green;
        }
        if (d.profit3 != 0)
        {
          var profit3Line = Chart.Plot.PlotHLine(d.profit3, Color.Green, 1, null, false, Double.NegativeInfinity, double.PositiveInfinity);
          profit3Line.PositionLabel = true;
          profit3Line.PositionFormatter = dFunc;
          profit3Line.YAxisIndex = 0;
          profit3Line.PositionLabelBackground = Color.Green;
        }

        if (d.profit4 != 0)
        {
          var profit4Line = Chart.Plot.PlotHLine(d.profit4, Color.Green, 1, null, false, Double.NegativeInfinity, double.PositiveInfinity);
          profit4Line.PositionLabel = true;
          profit4Line.PositionFormatter = dFunc;
          profit4Line.YAxisIndex = 0;
          profit4Line.PositionLabelBackground = Color.Green;
        }

        // Fill markers are drawn only when the matching _ch flag equals 1; entry uses an up or
        // down triangle by deal type, profits use circles. There is no marker for profit4.
        if (d.enter1_ch == 1)
        {
          double index = GetCandleIndexByTime(d.enter1_date, prices);
          Chart.Plot.AddMarker(index, d.enter1, d.type == "long" ? MarkerShape.filledTriangleUp : MarkerShape.filledTriangleDown, 15, d.type == "long" ? Color.DarkGreen : Color.DarkRed);
        }
        if (d.profit1_ch == 1)
        {
          double index = GetCandleIndexByTime(d.profit1_date, prices);
          Chart.Plot.AddMarker(index, d.profit1, MarkerShape.filledCircle, 10, d.type == "long" ? Color.DarkGreen : Color.DarkRed);
        }
        if (d.profit2_ch == 1)
        {
          double index = GetCandleIndexByTime(d.profit2_date, prices);
          Chart.Plot.AddMarker(index, d.profit2, MarkerShape.filledCircle, 10, d.type == "long" ? Color.DarkGreen : Color.DarkRed);
        }
        if (d.profit3_ch == 1)
        {
          double index = GetCandleIndexByTime(d.profit3_date, prices);
          Chart.Plot.AddMarker(index, d.profit3, MarkerShape.filledCircle, 10, d.type == "long" ? Color.DarkGreen : Color.DarkRed);
        }
      }

     
      // The dotted line starts at the last historical close; the live callbacks move it by setting
      // Y.
      HLine price = Chart.Plot.PlotHLine(prices[prices.Length - 1].Close, Color.Black, 1, null, false, Double.NegativeInfinity, double.PositiveInfinity, LineStyle.Dot);
      price.PositionLabel = true;
      price.YAxisIndex = 0;
      price.PositionLabelBackground = Color.Black;
      if (dFunc != null)
        price.PositionFormatter = dFunc;

      Chart.Refresh();
      string broker = StrategiesController.GetBroker(str);
      if (broker == "futures" || broker == "moex")
      {
        // The callback updates the candle whose time equals the incoming one, or appends a new
        // candle when none matches.
        Main.quik.Update(code, GetCandleInterval(interval), (Candles data) =>
        {
          // Open is not overwritten for an existing candle, since it does not change during a
          // candle's life.
          int index = Array.FindIndex(prices, x => x.DateTime == data.time);
          if (index != -1)
          {
            prices[index].Close = data.close;
            prices[index].High = data.high;
            prices[index].Low = data.low;
          }
          else
          {
            // The array grows by one and the new candle is also added to the plot with cndl.Add,
            // so the drawing and the array stay the same length.
            Array.Resize(ref prices, prices.Length + 1);
            prices[prices.Length - 1] = new OHLC(data.open, data.high, data.low, data.close, data.time, interval);
            cndl.Add(prices[prices.Length - 1]);
          }
          price.Y = data.close;
          // The callback may run off the UI thread, so refreshing is marshalled through Invoke;
          // the second IsDisposed check covers a window closed between the check and the invoke.
          if (Chart.InvokeRequired && !Chart.IsDisposed)
            Chart.Invoke(new MethodInvoker(() =>
            {
              if (!Chart.IsDisposed)
                Chart.Refresh();
            }));
        });
      }
      else if (broker == "crypto")
      {
        Main.Binance.Update(code, interval, (DataEvent<IBinanceStreamKlineData> data) =>
        {
          // Binance open time is shifted by three hours before matching, the same shift used when
          // a new candle is created, so live candles line up with the stored ones.
          int index = Array.FindIndex(prices, x => x.DateTime == data.Data.Data.OpenTime.AddHours(3));
          if (index != -1)
          {
            prices[index].Close = (double)data.Data.Data.ClosePrice;
            prices[index].High = (double)data.Data.Data.HighPrice;
            prices[index].Low = (double)data.Data.Data.LowPrice;
          }
          else
          {
            Array.Resize(ref prices, prices.Length + 1);
            prices[prices.Length - 1] = new OHLC((double)data.Data.Data.OpenPrice, (double)data.Data.Data.HighPrice, (double)data.Data.Data.LowPrice, (double)data.Data.Data.ClosePrice, data.Data.Data.OpenTime.AddHours(3), interval);
            cndl.Add(prices[prices.Length - 1]);
          }

          price.Y = (double)data.Data.Data.ClosePrice;
          if (Chart.InvokeRequired && !Chart.IsDisposed)
            Chart.Invoke(new MethodInvoker(() =>
            {
              if (!Chart.IsDisposed)
                Chart.Refresh();
            }));
        });
      }

      ChartForm.Controls.Add(Chart);
      ChartForm.Show();
      // Keeps the plot 20 pixels narrower and 50 pixels shorter than the form as it is resized.
      ChartForm.Resize += new EventHandler((object? sender, EventArgs e) =>
      {
        Form cf = (Form)sender;
        ChartForm.Controls["Chart"].Width = cf.Width - 20;
        ChartForm.Controls["Chart"].Height = cf.Height - 50;
      });
    }

    /// <summary>
    /// Returns a fixed-point formatter with the given number of decimals, for example precision 3
    /// turns 1.23456 into "1.235". Any value outside 1 to 6, including 0 or a negative one, falls
    /// back to no decimals.
    /// </summary>
    public static Func<double, string> GetFormat(int precision)
    {
      Func<double, string> Format = (x) => $"{x:F0}";
      switch (precision)
      {
        case 1:
          Format = (x) => $"{x:F1}";
          break;
        case 2:
          Format = (x) => $"{x:F2}";
          break;
        case 3:
          Format = (x) => $"{x:F3}";
          break;
        case 4:
          Format = (x) => $"{x:F4}";
          break;
        case 5:
          Format = (x) => $"{x:F5}";
          break;
        case 6:
          Format = (x) => $"{x:F6}";
          break;
      }

      return Format;
    }

    /// <summary>
    /// Recognises only one day, four hours, one hour and five minutes; any other span, such as 30
    /// minutes, yields H1.
    /// </summary>
    public static CandleInterval GetCandleInterval(TimeSpan interval)
    {
      CandleInterval cInterval = CandleInterval.H1;
      if (interval.Days == 1)
        cInterval = CandleInterval.D1;
      else if (interval.Hours == 4 && interval.Days == 0)
        cInterval = CandleInterval.H4;
      else if (interval.Hours == 1 && interval.Days == 0)
        cInterval = CandleInterval.H1;
      else if (interval.Hours == 0 && interval.Minutes == 5)
        cInterval = CandleInterval.M5;

      return cInterval;
    }

    /// <summary>
    /// Returns the index of the last candle whose time is not after dt, assuming candles are in
    /// ascending time order. With times 10:00, 11:00, 12:00 and dt 11:30 the result is 1. A time
    /// before the first candle, or a null dt (the comparison is then false), gives 0, and a time
    /// after the last candle gives the last index.
    /// </summary>
    public static double GetCandleIndexByTime(DateTime? dt, OHLC[] prices)
    {
      double index = 0;
      for (int i = 0; i < prices.Length; i++)
      {
        if (prices[i].DateTime <= dt)
          index = i;
        else
          break;
      }
      return index;
    }

    public static async Task<List<Candles>> GetCandles(string code, TimeSpan interval, int limit, string str)
    {
      List<Candles> candles = null;

      try
      {
        // A broker string that matches no case leaves candles null, which ShowChart treats as no
        // data.
        switch (StrategiesController.GetBroker(str))
        {
          case "moex":
          case "futures":
            candles = await Main.quik.GetHistory(code, GetCandleInterval(interval), limit);
            break;
          case "crypto":
            candles = await Main.Binance.GetHistory(code, interval, limit);
            break;
        }
      }
      catch (Exception ex)
      {
        // On failure only the exception message is stored, and null is returned to the caller.
        Main.Logs = ex.Message;
      }

      return candles;
    }
  }
}
