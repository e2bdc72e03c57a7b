/*
 * Wraps the media control named core in a user control with play, pause and stop buttons, a
 * timeline slider, a time readout and progress bars, and tracks playback as one of the seven
 * display strings below. OpenMedia assigns a source and moves to S_Opening. The handlers for
 * core's opened, ended and failed events then advance the state and raise matching events on this
 * control. ResetState enables and shows the buttons and slider for the current state and the
 * Controllable flag. A 100 ms DispatcherTimer polls core to refresh the slider, time text and
 * progress bars, and it fails any open that takes longer than five seconds.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Reflection;

namespace Velrino.Multimedia {
    public partial class ChocoPlayer : UserControl  {
        /// <summary>
        /// Height of the controller strip, in layout units. AutoResize adds it to the video height,
        /// and the web host subtracts it when sizing.
        /// </summary>
        private const int controllerHeight = 20;

        /// <summary>
        /// Each string is both the text shown in tbState and the value that the state comparisons
        /// match against, so editing one changes the display and the checks together.
        /// </summary>
        public const string S_Cleared = "未接続";
        public const string S_Opening = "接続中";
        public const string S_Stopped = "停止";
        public const string S_Playing = "再生中";
        public const string S_Paused = "一時停止";
        public const string S_Ended = "再生終了";
        public const string S_Failed = "エラー";

        /// <summary>
        /// When false, the buttons and slider stay disabled in every state; the change takes effect
        /// through ResetState.
        /// </summary>
        private bool controllable;
        private bool autoResize;

        private string state;

        /// <summary>
        /// Stored by OpenMedia and read in core_MediaOpened to start playback once the source is
        /// ready.
        /// </summary>
        private bool autoPlay;
        /// <summary>
        /// Becomes true only in core_MediaOpened and is reset by OpenMedia; Play does nothing until
        /// it is true.
        /// </summary>
        private bool opened;
        /// <summary>
        /// The moment OpenMedia assigned the source; the tick handler measures the five-second
        /// timeout from here.
        /// </summary>
        private DateTime opening;

        private DispatcherTimer tickTimer;

        public event RoutedEventHandler MediaOpened;
        public event RoutedEventHandler MediaEnded;
        public event EventHandler<ExceptionRoutedEventArgs> MediaFailed;
        public event RoutedEventHandler Resized;

        /// <summary>
        /// Milliseconds, or 0 when the media has no fixed duration or nothing is open.
        /// </summary>
        public double NaturalDuration {
            get {
                if (core.NaturalDuration.HasTimeSpan) {
                    return core.NaturalDuration.TimeSpan.TotalMilliseconds;
                } else {
                    return 0;
                }
            }
        }

        public double Volume {
            get {
                return core.Volume;
            }
            set {
                core.Volume = value;
            }
        }

        public int NaturalVideoHeight {
            get {
                return core.NaturalVideoHeight;
            }
        }

        public int NaturalVideoWidth {
            get {
                return core.NaturalVideoWidth;
            }
        }

        public int ControllerHeight {
            get {
                return controllerHeight;
            }
        }

        public bool Controllable {
            get {
                return controllable;
            }
            set {
                controllable = value;
                // Passing null re-applies the current state, so the new flag reaches the buttons
                // at once.
                ResetState(null);
            }
        }

        public string State {
            get {
                return state;
            }
        }

        public bool AutoResize {
            get {
                return autoResize;
            }
            set {
                autoResize = value;
            }
        }

        public Uri CurrentMedia {
            get {
                return core.Source;
            }
        }

        public bool ControllerVisible {
            get {
                if (grdController.Visibility == Visibility.Visible) {
                    return true;
                } else {
                    return false;
                }
            }
            set {
                if (value == true) {
                    grdController.Visibility = Visibility.Visible;
                } else {
                    grdController.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// ステート切替に伴うコンポーネントの更新を行う
        /// </summary>
        /// <param name="state">ステート文字列、状態変更でなければnullでも可</param>
        private void ResetState(string state) {
            // Null keeps the current state, which is how the Controllable setter refreshes the
            // controls without changing state.
            if (state != null) {
                this.state = state;
            }
            // With no usable media, every control is disabled regardless of controllable, and Play
            // is the visible button.
            if (this.state == S_Cleared || this.state == S_Opening || this.state == S_Failed) {
                btnPlay.IsEnabled = false;
                btnPause.IsEnabled = false;
                btnStop.IsEnabled = false;
                sldTimeline.IsEnabled = false;

                btnPause.Visibility = Visibility.Collapsed;
                btnPlay.Visibility = Visibility.Visible;
            }
            if (this.state == S_Stopped || this.state == S_Paused || this.state == S_Ended) {
                btnPlay.IsEnabled = controllable;
                btnPause.IsEnabled = controllable;
                btnStop.IsEnabled = controllable;
                sldTimeline.IsEnabled = controllable;

                btnPause.Visibility = Visibility.Collapsed;
                btnPlay.Visibility = Visibility.Visible;
            }
            // The slider is disabled while playing because the timer moves it every tick, and
            // sldTimeline_ValueChanged only seeks when the state is not S_Playing.
            if (this.state == S_Playing) {
                btnPlay.IsEnabled = controllable;
                btnPause.IsEnabled = controllable;
                btnStop.IsEnabled = controllable;
                sldTimeline.IsEnabled = false;

                btnPlay.Visibility = Visibility.Collapsed;
                btnPause.Visibility = Visibility.Visible;
            }
            tbState.Text = this.state;
        }

        public ChocoPlayer() {
            InitializeComponent();

            //ティック用のタイマのセットアップと開始
            tickTimer = new DispatcherTimer();
            // 100 ms gives ten refreshes per second.
            tickTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
            tickTimer.Tick += new EventHandler(tickTimer_Ticked);

            autoPlay = false;
            opened = false;
            autoResize = false;
            controllable = true;

            //MediaElement.LoadedBehaviorのセットを試みる
            //type.GetPropertyでnullならただ無視するだけ
            PropertyInfo pi = core.GetType().GetProperty("LoadedBehavior");
            // If core has a LoadedBehavior property, it is set to the Manual field of the
            // MediaState type from core's own assembly. When the property is absent, the block is
            // skipped.
            if (pi != null) {
                MethodInfo gae = typeof(Assembly).GetMethod("GetAssembly");
                Object[] p = { core.GetType() };
                Assembly a = (Assembly)gae.Invoke(null, p);
                Type type = a.GetType("System.Windows.Controls.MediaState");
                pi.SetValue(core, type.GetField("Manual").GetValue(0), null);
            }
            // Keeps the media from starting by itself, so playback begins only through Play,
            // including the autoPlay call in core_MediaOpened.
            pi = core.GetType().GetProperty("AutoPlay");
            if (pi != null) {
                pi.SetValue(core, false, null);
            }

            // The timer runs even with no media; while cleared, the readout shows
            // 00:00:00/00:00:00.
            tickTimer.Start();
            ResetState(S_Cleared);

            // The audio image stays hidden until an opened media turns out to have zero video
            // width.
            grdAudioImage.Visibility = Visibility.Collapsed;
        }

        private void btnPlay_Click(object sender, RoutedEventArgs e) {
            Play();
        }

        private void btnPause_Click(object sender, RoutedEventArgs e) {
            Pause();
        }

        private void btnAbout_Click(object sender, RoutedEventArgs e) {
            string productName;
            string version;

            AssemblyProductAttribute productAttr;
            productAttr = (AssemblyProductAttribute)
            Attribute.GetCustomAttribute(
            Assembly.GetExecutingAssembly(),
            typeof(AssemblyProductAttribute));
            // The product name and file version come from the executing assembly's attributes. The
            // message also shows the current source, unescaped, or なし when there is none.
            productName = productAttr.Product;

            AssemblyFileVersionAttribute assemblyFileVersionAttr;
            assemblyFileVersionAttr = (AssemblyFileVersionAttribute)
            Attribute.GetCustomAttribute(
                Assembly.GetExecutingAssembly(),
                typeof(AssemblyFileVersionAttribute));
            version = assemblyFileVersionAttr.Version;

            MessageBox.Show(productName + ": version " + version + "\r\n接続先: " + (core.Source != null ? Uri.UnescapeDataString(core.Source.ToString()) : "なし"));
        }

        public void OpenMedia(Uri uri, bool autoPlay) {
            // Percent-encodes characters such as spaces in the string form before the source is
            // assigned; the about box unescapes it again for display.
            uri = new Uri(Uri.EscapeUriString(uri.ToString()));
            // Stopping and clearing the old source first leaves Play refused until
            // core_MediaOpened sets opened for the new media.
            Stop();
            core.Source = null;
            ResetState(S_Cleared);

            grdAudioImage.Visibility = Visibility.Collapsed;
            this.autoPlay = autoPlay;
            core.Source = uri;
            opened = false;
            // Starts the five-second window that tickTimer_Ticked checks while the state is
            // S_Opening.
            opening = DateTime.Now;
            ResetState(S_Opening);
        }

        private void core_MediaOpened(object sender, RoutedEventArgs e) {
            // The slider spans the duration in milliseconds; for example, a 90 s clip gives 0 to
            // 90000, and media with no duration gives 0 to 0.
            sldTimeline.Minimum = 0;
            if (core.NaturalDuration.HasTimeSpan) {
                sldTimeline.Maximum = core.NaturalDuration.TimeSpan.TotalMilliseconds;
            } else {
                sldTimeline.Maximum = 0;
            }
            sldTimeline.Value = 0;

            opened = true;
            // For a 640×360 video the control becomes 640 wide by 380 high. With no video height,
            // only the 20-unit strip remains, and a zero width leaves Width unchanged.
            if (autoResize) {
                if (core.NaturalVideoWidth != 0 && !Double.IsNaN(core.NaturalVideoWidth)) {
                    Width = core.NaturalVideoWidth;
                }
                if (core.NaturalVideoHeight != 0 && !Double.IsNaN(core.NaturalVideoHeight)) {
                    Height = core.NaturalVideoHeight + controllerHeight;
                } else {
                    Height = controllerHeight;
                }
            }
            // Stopped is set before the autoPlay check so that Play sees opened and a non-cleared
            // state.
            ResetState(S_Stopped);

            if (core.NaturalVideoWidth == 0 || Double.IsNaN(core.NaturalVideoWidth)) {
                grdAudioImage.Visibility = Visibility.Visible;
            }
            if (autoPlay) {
                Play();
            }

            // Raised after any autoplay, so listeners already see S_Playing when autoPlay was
            // requested.
            if (MediaOpened != null) {
                MediaOpened(this, e);
            }
        }

        /// <summary>
        /// The end event is handled only for media with a duration; otherwise the state is left as
        /// it was.
        /// </summary>
        private void core_MediaEnded(object sender, RoutedEventArgs e) {
            if (core.NaturalDuration.HasTimeSpan) {
                ResetState(S_Ended);
                if (MediaEnded != null) {
                    MediaEnded(this,e);
                }
            }
        }

        /// <summary>
        /// The tick timeout also calls this handler with null arguments, so MediaFailed subscribers
        /// can receive a null e.
        /// </summary>
        private void core_MediaFailed(object sender, ExceptionRoutedEventArgs e) {
            ResetState(S_Failed);
            if (MediaFailed != null) {
                MediaFailed(this,e);
            }
        }


        private void tickTimer_Ticked(object sender, EventArgs e) {
            // The state becomes S_Failed, so the timeout fires once. If the media opens later
            // anyway, core_MediaOpened still moves the state to S_Stopped.
            if (state == S_Opening) {
                TimeSpan span = DateTime.Now - opening;
                if (span.TotalMilliseconds > 5000) {
                    core_MediaFailed(null, null);
                }
            }
            //再生位置
            sldTimeline.Value = core.Position.TotalMilliseconds;

            //時間表示進行状況
            string time = "";
            // Formatted as hh:mm:ss/hh:mm:ss from the Hours component; for example, position 75 s
            // of 3725 s reads 00:01:15/01:02:05.
            if (core.NaturalDuration.HasTimeSpan) {
                time += core.Position.Hours.ToString().PadLeft(2, '0') + ":";
                time += core.Position.Minutes.ToString().PadLeft(2, '0') + ":";
                time += core.Position.Seconds.ToString().PadLeft(2, '0') + "/";
                time += core.NaturalDuration.TimeSpan.Hours.ToString().PadLeft(2, '0') + ":";
                time += core.NaturalDuration.TimeSpan.Minutes.ToString().PadLeft(2, '0') + ":";
                time += core.NaturalDuration.TimeSpan.Seconds.ToString().PadLeft(2, '0');
            } else {
                time = "00:00:00/00:00:00";
            }
            tbTime.Text = time;

            // Progress fractions are scaled by 100; for example, 0.42 becomes 42.
            pbDownloadProgress.Value = 100 * core.DownloadProgress;

            tbState.Text = state;

            pbBufferingProgress.Value = 100 * core.BufferingProgress;
        }

        private void btnStop_Click(object sender, RoutedEventArgs e) {
            Stop();
        }

        /// <summary>
        /// The slider assignment in the tick handler also lands here, so while not playing each
        /// tick seeks to the position just read. The nested tick call refreshes the readout right
        /// after a user seek.
        /// </summary>
        private void sldTimeline_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
            if (state != S_Playing) {
                core.Position = new TimeSpan(0, 0, 0, 0, (int)e.NewValue);
                tickTimer_Ticked(null, null);
            }
        }

        /// <summary>
        /// Non-positive values leave that dimension unchanged; for example, SetSize(0, 300) changes
        /// only Height.
        /// </summary>
        public void SetSize(int width, int height) {
            if (width > 0) {
                Width = width;
            }
            if (height > 0) {
                Height = height;
            }
        }

        /// <summary>
        /// Play is refused until media has opened. Pause and Stop have no such guard and always
        /// call core and set their state.
        /// </summary>
        public void Play() {
            if (opened && state != S_Cleared) {
                core.Play();
                ResetState(S_Playing);
            }
        }

        public void Pause() {
            core.Pause();
            ResetState(S_Paused);
        }

        public void Stop() {
            core.Stop();
            ResetState(S_Stopped);
        }

        /// <summary>
        /// Fires on every size change, including the one autoResize makes in core_MediaOpened, and
        /// always passes null arguments.
        /// </summary>
        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e) {
            if (Resized != null) {
                Resized(this, null);
            }
        }
    }
}
