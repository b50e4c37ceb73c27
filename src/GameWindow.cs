/*
 * Provides a fixed-size dark base window with a shared palette, fonts, a status label and an
 * initially hidden progress bar. It also has helpers that post status and progress updates from
 * other threads. Say and SayError queue their changes through Ui, so worker threads don't set the
 * controls themselves.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CastleFight.Installer
{
    class GameWindow : Form
    {
        protected static readonly Color Gold = Color.FromArgb(226, 186, 96);
        protected static readonly Color Iron = Color.FromArgb(46, 48, 54);
        protected static readonly Color Ink = Color.FromArgb(234, 230, 220);
        protected static readonly Color Warning = Color.FromArgb(244, 98, 52);
        protected readonly Font titleFace = new Font(FontFamily.GenericSerif, 12f, FontStyle.Bold);
        protected readonly Font body = new Font(FontFamily.GenericSansSerif, 10f);
        protected readonly Label status;
        protected readonly StepBar bar = new StepBar();

        public GameWindow()
        {
            Text = "Castledraft";
            ClientSize = new Size(760, 460);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(24, 22, 20);
            status = MakeLabel("", body, Ink);
            status.SetBounds(70, 326, 620, 44);
            bar.SetBounds(70, 420, 620, 16);
            bar.Visible = false;
            Controls.AddRange(new Control[] { status, bar });
        }

        protected Label MakeLabel(string text, Font font, Color color)
        {
            return new Label { Text = text, Font = font, ForeColor = color };
        }

        protected Button MakeButton(string text, Font font)
        {
            Button button = new Button { Text = text, Font = font, FlatStyle = FlatStyle.Flat, BackColor = Iron, ForeColor = Gold };
            button.FlatAppearance.BorderColor = Gold;
            return button;
        }

        /// <summary>
        /// BeginInvoke throws InvalidOperationException when the window has no handle yet or it has
        /// been destroyed. Such an update is dropped rather than failing the calling thread.
        /// </summary>
        protected void Ui(Delegate action)
        {
            try
            {
                BeginInvoke(action);
            }
            catch (InvalidOperationException)
            {
            }
        }

        protected void Say(string text, float share)
        {
            Ui(new MethodInvoker(() =>
            {
                status.Text = text;
                status.ForeColor = Ink;
                // Shares above 1 are clamped. With the default Maximum of 100, a share of 0.5 sets
                // the bar to 50.
                bar.Value = (int)(Math.Min(share, 1f) * bar.Maximum);
            }));
        }

        protected void SayError(string text)
        {
            Ui(new MethodInvoker(() =>
            {
                status.Text = text;
                status.ForeColor = Warning;
                // Say doesn't make the bar visible again after an error hides it.
                bar.Visible = false;
            }));
        }
    }

    class StepBar : ProgressBar
    {
        /// <summary>
        /// True selects the marquee style for work of unknown length. False selects the continuous
        /// style that shows Value.
        /// </summary>
        public bool Busy
        {
            get { return Style == ProgressBarStyle.Marquee; }
            set { Style = value ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous; }
        }
    }
}
