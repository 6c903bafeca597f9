/*
 * Provides the launcher form that a worker thread drives while the user interacts with it on the
 * UI thread. Worker calls update controls through BeginInvoke and block on two AutoResetEvents,
 * which the Activate, Start and Check-for-updates buttons signal. Closing is two-phase: the first
 * close request only sets the closing flag, wakes any blocked wait and cancels the close. The form
 * actually closes only after Finish sets finished, either through Finish itself or through the
 * one-second timer. While the form is not closing, the same timer refreshes the license countdown.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace COTwinBot
{
    internal sealed class LauncherWindow : Form
    {
        private readonly Label status = new Label();
        private readonly Label licenseTitle = new Label();
        private readonly Label licenseDetail = new Label();
        private readonly TextBox key = new TextBox();
        private readonly Button activate = new Button();
        private readonly Button start = new Button();
        private readonly Button checkUpdates = new Button();
        private readonly ProgressBar progress = new ProgressBar();
        /// <summary>
        /// Set by the Activate button or by closing; releases the worker blocked in WaitForKey.
        /// </summary>
        private readonly AutoResetEvent activation = new AutoResetEvent(false);
        /// <summary>
        /// Set by Start, Check for updates or closing; releases the worker blocked in
        /// WaitForAction.
        /// </summary>
        private readonly AutoResetEvent launch = new AutoResetEvent(false);
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        /// <summary>
        /// These flags are written on both threads, hence volatile.
        /// </summary>
        private volatile bool closing;
        private volatile bool finished;
        private volatile bool updateRequested;
        /// <summary>
        /// Written on the UI thread before activation is set, then read by the worker after its
        /// wait returns.
        /// </summary>
        private string submittedKey;
        /// <summary>
        /// Null while a key is being requested, so the timer's RefreshLicense does not overwrite
        /// the activation prompt.
        /// </summary>
        private Licensing licensing;

        private sealed class BrandBanner : Panel
        {
            private readonly Image artwork;

            public BrandBanner()
            {
                DoubleBuffered = true;
                // The image is copied into a new Bitmap because GDI+ needs the source stream to
                // stay open for the life of an Image loaded from it.
                using (Stream source = typeof(LauncherWindow).Assembly.GetManifestResourceStream("header.png"))
                    if (source != null) using (Image image = Image.FromStream(source)) artwork = new Bitmap(image);
            }

            protected override void OnPaintBackground(PaintEventArgs e)
            {
                e.Graphics.Clear(Color.FromArgb(235, 242, 250));
                if (artwork != null)
                {
                    // Cover scaling uses the larger ratio so the image fills the panel and is
                    // centred and cropped. For example, a 1520x200 image in a 760x145 banner gives
                    // max(0.5, 0.725) = 0.725, a drawn size of 1102x145 and an x offset of -171.
                    float scale = Math.Max(Width / (float)artwork.Width, Height / (float)artwork.Height);
                    float width = artwork.Width * scale, height = artwork.Height * scale;
                    e.Graphics.DrawImage(artwork, (Width - width) / 2, (Height - height) / 2, width, height);
                }
                // A horizontal gradient (angle 0) fades from mostly opaque white on the left to
                // transparent on the right, keeping the logo and title readable over the artwork.
                using (LinearGradientBrush brush = new LinearGradientBrush(ClientRectangle,
                    Color.FromArgb(235, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 0F))
                    e.Graphics.FillRectangle(brush, ClientRectangle);
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing && artwork != null) artwork.Dispose();
                base.Dispose(disposing);
            }
        }

        public LauncherWindow()
        {
            Text = "CO TwinBot — Launcher";
            ClientSize = new Size(760, 510);
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 11);
            BackColor = Color.FromArgb(240, 240, 240);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;

            using (Stream icon = GetType().Assembly.GetManifestResourceStream("COTwinBot.ico"))
                if (icon != null) Icon = new Icon(icon);

            BrandBanner banner = new BrandBanner { Dock = DockStyle.Top, Height = 145 };
            PictureBox logo = new PictureBox { Left = 28, Top = 40, Width = 64, Height = 64,
                SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent };
            using (Stream artwork = GetType().Assembly.GetManifestResourceStream("COTwinBot.png"))
                if (artwork != null) using (Image image = Image.FromStream(artwork)) logo.Image = new Bitmap(image);
            banner.Controls.Add(logo);
            banner.Controls.Add(new Label { Text = "CO TwinBot", Left = 110, Top = 48, Width = 420, Height = 49,
                Font = new Font("Segoe UI", 25, FontStyle.Bold), ForeColor = Color.FromArgb(23, 35, 59), BackColor = Color.Transparent });
            Controls.Add(banner);

            GroupBox statusBox = Box("Status", 158, 142);
            status.SetBounds(24, 28, 680, 64); status.Text = "Preparing launcher...";
            progress.SetBounds(24, 104, 680, 15); progress.Style = ProgressBarStyle.Marquee;
            statusBox.Controls.AddRange(new Control[] { status, progress });

            GroupBox licenseBox = Box("License", 310, 105);
            licenseTitle.SetBounds(24, 24, 680, 25); licenseTitle.Text = "Checking license...";
            licenseTitle.Font = new Font(Font, FontStyle.Bold);
            licenseDetail.SetBounds(24, 54, 680, 32);
            key.SetBounds(24, 56, 535, 30); key.UseSystemPasswordChar = true; key.MaxLength = 200; key.Visible = false;
            activate.SetBounds(575, 54, 129, 33); activate.Text = "Activate"; activate.Visible = false;
            // Trims the key and clears the box before waking the worker, and disables the inputs
            // so a second click cannot submit again.
            activate.Click += delegate {
                submittedKey = key.Text.Trim(); key.Clear(); activate.Enabled = false; key.Enabled = false;
                activation.Set();
            };
            licenseBox.Controls.AddRange(new Control[] { licenseTitle, licenseDetail, key, activate });

            GroupBox actionBox = Box("Actions", 425, 73);
            checkUpdates.SetBounds(24, 25, 330, 34); checkUpdates.Text = "Check for updates"; checkUpdates.Enabled = false;
            checkUpdates.Click += delegate {
                // updateRequested tells WaitForAction which button woke it; both buttons are
                // disabled so only one choice is sent.
                checkUpdates.Enabled = false; start.Enabled = false; updateRequested = true; launch.Set();
            };
            start.SetBounds(374, 25, 330, 34); start.Text = "Start bot"; start.Enabled = false;
            start.Click += delegate {
                start.Enabled = false; checkUpdates.Enabled = false; updateRequested = false; launch.Set();
            };
            actionBox.Controls.AddRange(new Control[] { checkUpdates, start });

            // Closing always wakes both waits so the worker can throw OperationCanceledException.
            // The close is cancelled until Finish has run.
            FormClosing += delegate(object s, FormClosingEventArgs e) {
                closing = true; activation.Set(); launch.Set();
                if (!finished) {
                    e.Cancel = true; start.Enabled = false; checkUpdates.Enabled = false; activate.Enabled = false;
                    status.Text = "Closing launcher...";
                }
            };
            timer.Interval = 1000;
            // Once closing, the tick only polls for finished so it can complete the deferred
            // close.
            timer.Tick += delegate {
                if (closing) { if (finished) Close(); }
                else if (!finished) RefreshLicense();
            };
            timer.Start();
        }

        private GroupBox Box(string title, int top, int height)
        {
            GroupBox box = new GroupBox { Text = title, Left = 14, Top = top, Width = 732, Height = height };
            Controls.Add(box); return box;
        }

        /// <summary>
        /// Marshals to the UI thread without blocking the worker. Updates are dropped once closing
        /// or disposed, and also when BeginInvoke throws InvalidOperationException, for example
        /// before the window handle exists.
        /// </summary>
        private void Ui(Action action)
        {
            if (closing || IsDisposed) return;
            try { BeginInvoke(action); } catch (InvalidOperationException) { }
        }

        /// <summary>
        /// A percent of -1 means no value. Busy with no percent shows a marquee; otherwise the bar
        /// is continuous and clamped, so 150 shows 100 and -1 shows 0.
        /// </summary>
        public void SetStatus(string message, bool busy = false, bool error = false, int percent = -1)
        {
            Ui(delegate {
                // An error brings a window hidden by HideForBot back into view.
                if (error && !Visible) { Show(); Activate(); }
                status.Text = message; status.ForeColor = error ? Color.Firebrick : Color.FromArgb(40, 40, 40);
                progress.Style = busy && percent < 0 ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
                progress.Value = percent < 0 ? 0 : Math.Max(0, Math.Min(100, percent));
                if (error) start.Enabled = false;
                if (busy) { start.Enabled = false; checkUpdates.Enabled = false; }
            });
        }

        /// <summary>
        /// Blocks the calling worker thread until Activate or closing. It returns the trimmed key,
        /// which may be empty.
        /// </summary>
        public string WaitForKey()
        {
            Ui(delegate {
                licensing = null;
                licenseTitle.Text = "Activate your license to continue";
                licenseTitle.ForeColor = Color.FromArgb(50, 50, 50);
                licenseDetail.Visible = false;
                key.Visible = true; activate.Visible = true; key.Enabled = true; activate.Enabled = true; key.Focus();
            });
            activation.WaitOne();
            if (closing) throw new OperationCanceledException();
            return submittedKey;
        }

        /// <summary>
        /// Switches the license box from key entry to the countdown and draws it at once instead of
        /// waiting for the next tick.
        /// </summary>
        public void LicenseActive(Licensing value)
        {
            Ui(delegate {
                licensing = value; key.Visible = false; activate.Visible = false; licenseDetail.Visible = true;
                RefreshLicense();
            });
        }

        /// <summary>
        /// Runs on the UI thread. It treats the session as active while Deadline.Remaining is
        /// positive.
        /// </summary>
        private void RefreshLicense()
        {
            if (licensing == null) return;
            bool active = licensing.Deadline.Remaining > 0;
            licenseTitle.Text = active ? "✓  License active!" : "License has no active session";
            licenseTitle.ForeColor = active ? Color.DarkGreen : Color.Firebrick;
            TimeSpan? remaining = licensing.LicenseRemaining;
            // Uses the Days, Hours and Minutes components of the TimeSpan, each clamped at zero,
            // so an overdue license shows 0 days, 0 hours and 0 minutes. A null value means no
            // expiry.
            licenseDetail.Text = remaining.HasValue ?
                "Time remaining: " + Math.Max(0, remaining.Value.Days) + " days, " +
                Math.Max(0, remaining.Value.Hours) + " hours and " + Math.Max(0, remaining.Value.Minutes) + " minutes"
                : "License does not expire";
            if (!active) {
                start.Enabled = false; checkUpdates.Enabled = false;
                status.Text = licensing.Failure ?? "Session expired. Reopen the launcher to validate your license.";
                status.ForeColor = Color.Firebrick;
            }
        }

        public bool WaitForStart(Licensing value) { return WaitForAction(value, true); }

        /// <summary>
        /// Returns true for Start and false for Check for updates. It throws
        /// OperationCanceledException on close and ServiceError("SESSION_EXPIRED") once the
        /// deadline passes.
        /// </summary>
        public bool WaitForAction(Licensing value, bool canStart)
        {
            Ui(delegate {
                start.Enabled = canStart && value.Deadline.Remaining > 0;
                checkUpdates.Enabled = value.Deadline.Remaining > 0;
            });
            // Waits in 200 ms slices so an expired session is noticed even when no button is
            // pressed.
            while (!launch.WaitOne(200)) {
                if (value.Deadline.Remaining <= 0) throw new ServiceError("SESSION_EXPIRED");
            }
            // Closing is checked before expiry because FormClosing also sets launch.
            if (closing) throw new OperationCanceledException();
            if (value.Deadline.Remaining <= 0) throw new ServiceError("SESSION_EXPIRED");
            bool selectedStart = !updateRequested;
            // Resetting the flag ensures a later wait does not reuse this choice.
            updateRequested = false;
            return selectedStart;
        }

        public bool IsClosing { get { return closing; } }

        public void HideForBot() { Ui(delegate { Hide(); }); }

        /// <summary>
        /// Unlike Ui, this still posts while closing, because the close itself is what must be
        /// queued.
        /// </summary>
        private void PostClose()
        {
            if (IsDisposed) return;
            try { BeginInvoke(new Action(Close)); } catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Ends the session from the worker side. The posted Close still passes through
        /// FormClosing, which cancels it unless Finish has already run.
        /// </summary>
        public void CloseAfterBot() { closing = true; activation.Set(); launch.Set(); PostClose(); }
        /// <summary>
        /// Marks the worker done. If a close was already requested, it is completed now instead of
        /// on the next timer tick.
        /// </summary>
        public void Finish() { finished = true; if (closing) PostClose(); }
        /// <summary>
        /// The timer is not in the Controls collection, so it is disposed here explicitly.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) timer.Dispose(); base.Dispose(disposing); }
    }
}
