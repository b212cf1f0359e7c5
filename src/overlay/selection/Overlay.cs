/*
 * Shows a transparent, topmost, borderless window that outlines a screen region with a one-pixel
 * border and, when a countdown is asked for, counts down on a dark rounded badge in its centre
 * before grabbing the region. Show parses the settings, sizes and places the window, and starts a
 * chain of one-shot one-second timers. Each tick reads the current count back from the label, and
 * at zero the grab is added to a list that is kept across repeats. Hide, reached through Cancel,
 * the last round or an error in Show, restores the key listener and passes that list to the
 * caller's callback. All state is static, so the class drives a single overlay.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;
using SnapToolsWPF.utils;
using Timer = System.Timers.Timer;

namespace SnapToolsWPF.overlay.selection
{
    class Overlay
    {
        private const int STROKE_WIDTH = 1;
        /// <summary>
        /// Base pixel size for the label font, and the per-digit size of the badge.
        /// </summary>
        private const int FONT_SIZE = 42;

        private static OverlayForm form;
        private static Label label;
        private static Color strokeColor;
        private static Screen currentScreen;
        /// <summary>
        /// Ratio of the chosen screen's bounds width to the primary screen width as WPF reports it;
        /// it scales the badge.
        /// </summary>
        private static double currentDpr;
        private static Timer timer;
        private static Color backgroundColor = ColorTranslator.FromHtml("#111111");
        private static Color foregroundColor = ColorTranslator.FromHtml("#E9E9E9");

        public static Settings settings;

        private static List<string> base64s;
        public delegate void Callback(List<string> base64s);
        private static Callback callback;
        /// <summary>
        /// Set by Cancel so that TimerStart schedules no further ticks; Show resets it.
        /// </summary>
        private static bool cancelTimer = false;

        public static void Init()
        {
            // BackColor equals TransparencyKey, so every unpainted pixel is see-through and only
            // the border, the badge and the label text show.
            form = new OverlayForm(false)
            {
                BackColor = Color.LimeGreen,
                FormBorderStyle = FormBorderStyle.None,
                ShowInTaskbar = false,
                StartPosition = FormStartPosition.Manual,
                TopMost = true,
                TransparencyKey = Color.LimeGreen,
            };
            // DoubleBuffered is protected on Control, so it is set through reflection; this keeps
            // the once-a-second repaints from flickering.
            form.GetType().GetProperty("DoubleBuffered", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(form, true, null);
            label = new Label()
            {
                BackColor = Color.Transparent,
                BorderStyle = BorderStyle.None,
                ForeColor = foregroundColor,
                Text = "",
                TextAlign = ContentAlignment.MiddleCenter
            };

            form.Paint += (sender, e) =>
            {
                int radius;
                Rectangle rect;
                Rectangle arc;

                Size arcSize;
                GraphicsPath path;

                // The badge is drawn only while the label shows text, so clearing the label leaves
                // just the border.
                if (label.Text.Length > 0)
                {
                    // Badge size grows with the digit count of countDown: countDown 10 at ratio 1
                    // gives radius 42*2=84, a 168-pixel square centred in the form.
                    radius = (int)(FONT_SIZE * settings.countDown.ToString().Length * currentDpr);
                    rect = new Rectangle(form.DisplayRectangle.Width / 2 - radius, form.DisplayRectangle.Height / 2 - radius, radius * 2, radius * 2);

                    // radius is reused as the corner radius; four 90-degree arcs, traced clockwise
                    // from the top-left, make the rounded square.
                    radius = 8;
                    arcSize = new Size(radius * 2, radius * 2);
                    path = new GraphicsPath();
                    arc = new Rectangle(rect.Location, arcSize);
                    path.AddArc(arc, 180, 90);

                    arc.X = rect.Right - radius * 2;
                    path.AddArc(arc, 270, 90);

                    arc.Y = rect.Bottom - radius * 2;
                    path.AddArc(arc, 0, 90);

                    arc.X = rect.Left;
                    path.AddArc(arc, 90, 90);

                    path.CloseFigure();
                    using (SolidBrush brush = new SolidBrush(backgroundColor))
                    {
                        e.Graphics.FillPath(brush, path);
                    }
                    path.Dispose();
                }

                // The border is drawn on every paint along the window edge, which Show placed one
                // pixel outside the selection.
                ControlPaint.DrawBorder(e.Graphics, form.DisplayRectangle, strokeColor, ButtonBorderStyle.Solid);

            };

            form.Controls.Add(label);
        }

        public static void Cancel()
        {
            cancelTimer = true;
            Utilities.GrabRegionScrollStop();
            Hide();
        }

        public static void Close()
        {
            // Must be called on a thread that has a synchronization context; otherwise Current is
            // null and the call throws.
            SynchronizationContext.Current.Post(_ =>
            {
                Hide();
                form.Close();
            }, null);
        }

        public static async void Hide()
        {
            // -1 marks that no overlay is showing; Show sets it to 1.
            App.currentOverlayShowingID = -1;
            // After a countdown, the stop glyph stays visible for one second before the window
            // hides.
            if (timer != null)
            {
                timer.Enabled = false;
                label.Text = "⏹";
                await Task.Delay(1000);
                timer = null;
            }
            form.Hide();
            App.keyListener.Add();
            // Clearing the callback after the call means the list is delivered at most once per
            // Show.
            if (callback != null)
            {
                callback(base64s);
                callback = null;
            }
        }

        public static async void Show(string data, Callback callback = null)
        {
            try
            {
                // The key listener removed here is added back in Hide, which both the success path
                // and the error path reach.
                App.keyListener.Remove();
                Overlay.callback = callback;

                settings = JsonSerializer.Deserialize<Settings>(Uri.UnescapeDataString(data));
                var displayScale = Utilities.GetDisplayScale();
                currentScreen = Screen.FromPoint(new Point(settings.x, settings.y));
                currentDpr = currentScreen.Bounds.Width / System.Windows.SystemParameters.PrimaryScreenWidth;

                // Only the size is scaled by the display scale; x and y are used as given.
                if (currentDpr != 1)
                {
                    settings.width = (int)Math.Ceiling(settings.width * displayScale);
                    settings.height = (int)Math.Ceiling(settings.height * displayScale);
                }

                // The window grows one pixel out on the top and left so its border lies outside
                // the selection; the grab later shifts back in by one pixel.
                settings.x--;
                settings.y--;
                settings.width += 3;
                settings.height += 3;

                strokeColor = ColorTranslator.FromHtml(settings.hexColor);

                // The font is capped at 75% of the smaller side. For example, scale 1.5 gives 63
                // px, but a 60-pixel-high selection caps it at 45.
                int fontSize = (int)(FONT_SIZE * displayScale);
                if (fontSize > settings.width * 0.75 || fontSize > settings.height * 0.75)
                {
                    fontSize = (int)Math.Min(settings.width * 0.75, settings.height * 0.75);
                }
                label.Font = new Font("Verdana", fontSize, GraphicsUnit.Pixel);
                label.Text = "";

                form.MaximumSize = new Size(settings.width, settings.height);
                Utilities.MoveWindow(form.Handle, settings.x, settings.y, settings.width, settings.height, true);

                label.Size = form.Size;

                form.Show();
                Utilities.SetForegroundWindow(form.Handle);
                App.currentOverlayShowingID = 1;

                cancelTimer = false;
                base64s = new List<string>();
                // If countDown is null or not positive, the frame stays up with no timer until
                // Cancel or Close.
                if (settings.countDown > 0)
                {
                    await Task.Delay(1000);
                    TimerStart((int)settings.countDown);
                }
            }
            catch (Exception e)
            {
                Logger.Log("ERROR: SnapToolsWPF.overlay.selection.Overlay.Show: " + e.Message, true);
                // Hides the frame, adds the key listener back and hands the caller an empty list.
                base64s = new List<string>();
                Hide();
            }
        }

        private static async void TimerOnElapsed(object source, ElapsedEventArgs e)
        {
            // The label text holds the remaining count. With countDown 3 it shows 3, 2, 1 and
            // grabs when the count reaches 0, three seconds after TimerStart.
            int value = int.Parse(label.Text);
            value--;
            if (value == 0)
            {
                label.Text = "";
                // Refresh repaints at once with the label empty, so the badge is not in the
                // grabbed pixels.
                form.Refresh();
                if (settings.playCaptureSound)
                {
                    App.PlayCaptureSound();
                }
                base64s.Add(Utilities.GrabRegion(settings.x + 1, settings.y + 1, settings.width - 2, settings.height - 2, settings.drawPointer));
                label.Text = "⏺";
                await Task.Delay(1000);

                // Comparing with == true treats null as no repeat; each repeat appends to the same
                // list.
                if (settings.countDownRepeat == true)
                {
                    TimerStart((int)settings.countDown);
                }
                else
                {
                    Hide();
                }
            }
            else
            {
                TimerStart(value);
            }
        }
        private static void TimerStart(int value)
        {
            if (!cancelTimer)
            {
                label.Text = value.ToString();

                // Each count uses a fresh one-shot timer, and the previous one is disposed first.
                timer?.Dispose();
                timer = new Timer
                {
                    AutoReset = false,
                    Interval = 1000,
                    // Elapsed runs on the form's thread, which owns the label.
                    SynchronizingObject = form
                };

                timer.Elapsed += TimerOnElapsed;
                timer.Enabled = true;
            }
        }

        /// <summary>
        /// Filled by JsonSerializer with default options, so JSON keys must match these property
        /// names exactly, including case.
        /// </summary>
        public struct Settings
        {
            public int x { get; set; }
            public int y { get; set; }
            public int width { get; set; }
            public int height { get; set; }
            public string hexColor { get; set; }
            /// <summary>
            /// Nullable, so a missing key leaves it null instead of failing deserialization.
            /// </summary>
            public int? countDown { get; set; }
            public bool? countDownRepeat { get; set; }
            public bool drawPointer { get; set; }
            public bool playCaptureSound { get; set; }
        }
    }
}
