/*
 * Shows network stats on a CanvasLayer while it is visible, rewriting a monospace label every
 * quarter second with frame rate, ping, jitter, loss, server tick, snapshot age, corrections and
 * in/out bandwidth from the client's transport and stats. Bandwidth is the change in byte counters
 * since a stored baseline, divided by elapsed time. _Ready and each reshow reset that baseline.
 * Client must be assigned before _Ready, since the baseline reads its transport.
 */
using Godot;

namespace TombsAndTravellers.Net
{
    // Netstats readout, shown and hidden with the stats_overlay action.
    public partial class StatsOverlay : CanvasLayer
    {
        /// <summary>
        /// Refresh period in seconds; _left counts down from it each frame.
        /// </summary>
        private const double Interval = 0.25;

        private Label _label = null!;
        /// <summary>
        /// Seconds left until the next refresh; set to zero on reshow so the first visible frame
        /// refreshes at once.
        /// </summary>
        private double _left;
        /// <summary>
        /// Byte counters and timestamp in milliseconds at the last refresh or reset; each refresh
        /// measures rates against them and then replaces them.
        /// </summary>
        private long _in;
        private long _out;
        private double _at;

        public RunClient Client { get; set; } = null!;

        public override void _Ready()
        {
            _label = GetNode<Label>("Label");
            _label.AddThemeFontOverride("font", new SystemFont { FontNames = new[] { "monospace" } });
            ResetRateBaseline();
        }

        private void ResetRateBaseline()
        {
            _in = Client.Transport.BytesIn;
            _out = Client.Transport.BytesOut;
            _at = Transport.NowMs();
        }

        // netsim_toggle works even while the overlay is hidden — flipping the thing you just
        // switched on should not need a second keystroke to reach.
        public override void _UnhandledInput(InputEvent e)
        {
            if (e.IsActionPressed("netsim_toggle"))
            {
                ToggleSim();
                return;
            }
            if (!e.IsActionPressed("stats_overlay"))
            {
                return;
            }
            Visible = !Visible;
            if (Visible)
            {
                ResetRateBaseline(); // don't show a spike averaged over the whole hidden stretch
                _left = 0;
            }
        }

        private void ToggleSim()
        {
            Transport transport = Client.Transport;
            if (transport.OutSim == null && transport.InSim == null)
            {
                return; // sim was never configured — nothing to toggle, don't lie about it
            }
            transport.SetSim(!transport.SimOn);
        }

        public override void _Process(double delta)
        {
            if (!Visible)
            {
                return;
            }
            _left -= delta;
            if (_left > 0)
            {
                return;
            }
            _left = Interval;

            double now = Transport.NowMs();
            Transport transport = Client.Transport;
            // Elapsed seconds, floored at 1 ms so a zero gap cannot divide by zero; 250 ms between
            // refreshes gives 0.25.
            double seconds = Mathf.Max((now - _at) / 1000.0, 0.001);
            double kbitIn = Rules.Net.NetStats.KbitPerSecond(transport.BytesIn - _in, seconds);
            double kbitOut = Rules.Net.NetStats.KbitPerSecond(transport.BytesOut - _out, seconds);
            _in = transport.BytesIn;
            _out = transport.BytesOut;
            _at = now;

            Rules.Net.NetStats stats = Client.Stats;
            // Adds the netsim line only when a simulator exists for either direction, matching
            // ToggleSim's check.
            string sim = transport.OutSim == null && transport.InSim == null ? "" : "\nnetsim " + (transport.SimOn ? "on" : "off");
            _label.Text = $"fps {Engine.GetFramesPerSecond()}\n" +
                          $"ping {stats.PingMs:0} ms\n" +
                          $"jitter {stats.JitterMs:0.0} ms\n" +
                          $"loss {stats.LossPercent(now):0.0} %\n" +
                          $"server tick {Client.LastSnapshot?.Tick ?? 0}\n" +
                          $"snapshot age {stats.AgeMs(now):0} ms\n" +
                          $"corrections {Client.CountCorrectionsInLastSecond()}/s\n" +
                          $"in {kbitIn:0.0} kbit/s  out {kbitOut:0.0} kbit/s" + sim;
        }
    }
}
