/*
 * Exposes one ChocoPlayer to browser script. OpenMedia records the URI, title and flags, and the
 * media opens either at once when autoOpen is set or on the open button. The player's controller
 * stays hidden until opening starts. This host sizes itself after the player and restarts playback
 * on end when repeat is set.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Browser;
using Velrino.Multimedia;

namespace ChocoPlayerForWeb {
    [ScriptableType]
    public partial class ChocoPlayerForWeb : UserControl {
        private ChocoPlayer cp;
        private Uri uri;
        private bool repeat;
        private bool autoStart;
        private bool autoOpen;

        public ChocoPlayerForWeb() {
            InitializeComponent();

            cp = new ChocoPlayer();
            cp.Resized += new RoutedEventHandler(Resized);
            cp.MediaEnded += new RoutedEventHandler(MediaEnded);
            grdElementHost.Children.Add(cp);

            cp.ControllerVisible = false;
        }

        /// <summary>
        /// Follows the player's actual size plus the controller strip.
        /// </summary>
        void Resized(object sender, RoutedEventArgs e) {
            Width = cp.ActualWidth;
            Height = cp.ActualHeight + cp.ControllerHeight;
        }

        /// <summary>
        /// Stop rewinds before Play, so playback restarts from the beginning.
        /// </summary>
        void MediaEnded(object sender, RoutedEventArgs e) {
            if (repeat) {
                cp.Stop();
                cp.Play();
            }
        }

        [ScriptableMember]
        public void SetSize(int width, int height) {
            // The controller height is taken off here and added back in Resized; SetSize(640, 400)
            // gives the player 380 and then leaves this host 400 high.
            cp.SetSize(width, height - cp.ControllerHeight);
        }

        [ScriptableMember]
        public void OpenMedia(string uri, string title, bool autoOpen, bool autoStart, bool repeat) {
            // A string that does not parse as a URI throws here, before any field changes.
            this.uri = new Uri(uri);
            tbTitle.Text = title;
            this.autoOpen = autoOpen;
            this.autoStart = autoStart;
            this.repeat = repeat;

            if (this.autoOpen) {
                btnOpen_Click(null, null);
            }
        }

        [ScriptableMember]
        public void Play() {
            cp.Play();
        }

        private void btnOpen_Click(object sender, RoutedEventArgs e) {
            cp.ControllerVisible = true;

            if (autoStart) {
                cp.OpenMedia(uri, true);
            } else {
                cp.OpenMedia(uri, false);
            }
        }
    }
}
